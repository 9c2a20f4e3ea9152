// Stand-in for the Cue server's transcript socket (api/stt). No served package recognises speech
// offline, so the transcript is a plain description computed from the audio itself, how long and
// how loud it was; never words that were said.
using System.Net.WebSockets;
using System.Text.Json;

namespace CueServer;

/// Takes 16 kHz mono 16-bit PCM and the text frame {"type":"AnswerNow"}; each full second of audio
/// is charged to the balance. A loud second adds to the utterance, the quiet second after it ends
/// the utterance and asks it as a question.
public sealed class Transcriber(WebSocket socket, Store store)
{
    const int SecondBytes = 32_000;
    /// RMS, in 16-bit sample units, under which a second counts as quiet.
    const double Quiet = 300;

    readonly byte[] second = new byte[SecondBytes];
    int filled;
    int heard;          // loud seconds in this utterance
    double loudness;    // the sum of their RMS
    string? cut;        // the last question AnswerNow cut from this utterance

    public async Task Run(CancellationToken cancel)
    {
        var buffer = new byte[64 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            if (result.MessageType == WebSocketMessageType.Close) break;
            if (result.MessageType == WebSocketMessageType.Text)
            {
                using var command = JsonDocument.Parse(buffer.AsMemory(0, result.Count));
                if (command.RootElement.GetProperty("type").GetString() == "AnswerNow" && heard > 0) await Ask();
                continue;
            }
            for (var at = 0; at < result.Count;)
            {
                var count = Math.Min(result.Count - at, SecondBytes - filled);
                Array.Copy(buffer, at, second, filled, count);
                filled += count;
                at += count;
                if (filled < SecondBytes) continue;
                filled = 0;
                if (!await Second()) return;
            }
        }
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancel);
    }

    /// One full second: charged, then heard. False once the balance has run out.
    async Task<bool> Second()
    {
        var balance = store.Spend(out var toppedUp);
        if (toppedUp > 0) await Send(new { type = "AutoTopUp", minutes = toppedUp });
        await Send(new { type = "Balance", seconds = balance });
        if (balance == 0)
        {
            await Send(new { type = "Limit" });
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Out of minutes", CancellationToken.None);
            return false;
        }

        double sum = 0;
        for (var i = 0; i < SecondBytes; i += 2)
        {
            double sample = BitConverter.ToInt16(second, i);
            sum += sample * sample;
        }
        var rms = Math.Sqrt(sum / (SecondBytes / 2));
        if (rms >= Quiet)
        {
            heard++;
            loudness += rms;
            await Results(Transcript(), false);
        }
        else if (heard > 0)
        {
            await Results(Transcript(), true);
            await Ask();
            heard = 0;
            loudness = 0;
            cut = null;
        }
        return true;
    }

    string Transcript() => $"{heard} s of speech at {20 * Math.Log10(loudness / heard / 32768):0} dBFS";

    /// Asks what was heard of this utterance; AnswerNow cuts it short, and the next question of the
    /// same utterance replaces the cut one.
    async Task Ask()
    {
        var id = Guid.NewGuid().ToString("N");
        await Send(new { type = "Question", id, text = Transcript(), replaces = cut });
        cut = id;
    }

    Task Results(string transcript, bool final) => Send(new
    {
        type = "Results",
        channel = new { alternatives = new[] { new { transcript } } },
        is_final = final,
        speech_final = final,
    });

    Task Send(object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
}
