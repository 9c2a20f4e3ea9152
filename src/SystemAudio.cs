using System;
using NAudio.Wave;

namespace Cue;

/// The question's system audio: whatever this PC is playing, loopback-captured.
/// WASAPI loopback is exactly "what you would hear from the speakers".
/// Resampled to 16 kHz mono 16-bit PCM, on our thread.
public sealed class SystemAudio {
    const int TargetRate = 16000;

    WasapiLoopbackCapture? _capture;
    // Output frames advance by ratio; fractional position carried between callbacks,
    // where -1 is the previous callback's last frame.
    double _phase;
    float _last;

    public event Action<byte[]>? Pcm;
    public event Action<float>? Level;
    public event Action<string>? Failed;

    public void Start() {
        _capture = new WasapiLoopbackCapture();
        var format = _capture.WaveFormat;
        _phase = 0;

        _capture.DataAvailable += (_, e) => Convert(e.Buffer, e.BytesRecorded, format);
        _capture.RecordingStopped += (_, e) => {
            if (e.Exception != null) Failed?.Invoke(e.Exception.Message);
        };
        _capture.StartRecording();
    }

    public void Stop() {
        try { _capture?.StopRecording(); } catch { }
        _capture?.Dispose();
        _capture = null;
    }

    void Convert(byte[] buffer, int bytes, WaveFormat format) {
        int bytesPerSample = format.BitsPerSample / 8;
        int frames = bytes / (bytesPerSample * format.Channels);
        if (frames == 0) return;

        // Downmix to mono as floats, whatever the device gives (32-bit float
        // is what it nearly always is, but this stays honest about it).
        var mono = new float[frames];
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        for (int f = 0; f < frames; f++) {
            float sum = 0;
            for (int ch = 0; ch < format.Channels; ch++) {
                int i = (f * format.Channels + ch) * bytesPerSample;
                sum += isFloat ? BitConverter.ToSingle(buffer, i)
                    : bytesPerSample == 2 ? BitConverter.ToInt16(buffer, i) / 32768f : 0;
            }
            mono[f] = sum / format.Channels;
        }

        double ratio = (double)format.SampleRate / TargetRate;
        var output = new System.Collections.Generic.List<byte>((int)(frames / ratio) * 2 + 4);
        double energy = 0;
        int produced = 0;
        while (_phase < frames - 1) {
            int i = (int)Math.Floor(_phase);
            float frac = (float)(_phase - i);
            float from = i < 0 ? _last : mono[i];
            float sample = Math.Clamp(from + (mono[i + 1] - from) * frac, -1, 1);
            short s = (short)(sample * 32767);
            output.Add((byte)(s & 0xFF));
            output.Add((byte)(s >> 8 & 0xFF));
            energy += sample * sample;
            produced++;
            _phase += ratio;
        }
        _phase -= frames;
        if (_phase < -1) _phase = -1;
        _last = mono[frames - 1];

        if (produced == 0) return;
        Level?.Invoke((float)Math.Min(1, Math.Sqrt(energy / produced) * 4));
        Pcm?.Invoke(output.ToArray());
    }
}
