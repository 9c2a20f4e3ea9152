/*
 * Lists the top-level windows a user can pick and captures a chosen one into a Shot: a JPEG, a
 * Fingerprint for change detection and the screen rectangle it came from. ListWindows filters the
 * Win32 window list, logs why each rejected window was left out and sorts the rest for the picker.
 * Capture renders the window with PrintWindow and falls back to copying the screen when that
 * render looks blank. Fingerprint shrinks a capture to a 128x128 grey grid so two captures can be
 * compared cell by cell, with an optional mask of cells to ignore.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Diag = System.Diagnostics;

namespace Cue;

public sealed class CueException(string message) : Exception(message);

public sealed record WindowChoice(nint Handle, string AppName, string Title, string ExePath, bool FullScreen)
{
    public string DisplayTitle => string.IsNullOrEmpty(Title) ? "Untitled window" : Title;
    /// <summary>Shown in the picker. Full-screen windows say so.</summary>
    public string Label => FullScreen ? $"{DisplayTitle} · Full screen" : DisplayTitle;
}

public sealed record Shot(byte[] Jpeg, Fingerprint Print, Rectangle Frame);

/// <summary>
/// A 128x128 greyscale thumbnail, immune to JPEG noise,
/// cursor blinks and clock seconds. Used only to decide "did something change?".
/// </summary>
public sealed class Fingerprint
{
    public const int Side = 128;    // a change over one button must survive the resize
    public byte[] Pixels { get; }

    public Fingerprint(Bitmap image)
    {
        // The bilinear downscale blends neighbouring pixels, which damps single-pixel noise, and
        // Format32bppRgb stores 4 bytes per pixel in B, G, R, unused order, which the loop below
        // relies on.
        using var small = new Bitmap(Side, Side, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.DrawImage(image, 0, 0, Side, Side);
        }
        var data = small.LockBits(new Rectangle(0, 0, Side, Side), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        // Rows are indexed by data.Stride, the bitmap's real row length in bytes, rather than by
        // Side * 4.
        var bytes = new byte[data.Stride * Side];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        small.UnlockBits(data);

        Pixels = new byte[Side * Side];
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                int i = y * data.Stride + x * 4;
                // The weights 29, 150 and 77 sum to 256, so the shift divides by 256 and keeps the
                // result in 0..255; pure white gives (255 * 256) >> 8 = 255.
                Pixels[y * Side + x] = (byte)((bytes[i] * 29 + bytes[i + 1] * 150 + bytes[i + 2] * 77) >> 8); // BGRA → grey
            }
    }

    /// <summary>Fraction of cells that changed noticeably. <paramref name="ignore"/> marks
    /// the pixels the Q&A panel itself can cover, which must not count as a change.</summary>
    public double ChangedFraction(Fingerprint other, bool[]? ignore = null)
    {
        // Both fingerprints, and the mask when given, are indexed up to Pixels.Length, so they
        // must all be Side * Side long.
        int changed = 0, counted = 0;
        for (int i = 0; i < Pixels.Length; i++)
        {
            if (ignore is not null && ignore[i]) continue;
            counted++;
            // A cell changes only when its grey levels differ by more than 16; a difference of
            // exactly 16 does not count.
            if (Math.Abs(Pixels[i] - other.Pixels[i]) > 16) changed++;
        }
        // When the mask covers every cell nothing is counted and the result is 0.
        return counted == 0 ? 0 : (double)changed / Pixels.Length;
    }
}

public static class Capturer
{
    public static List<WindowChoice> ListWindows()
    {
        var list = new List<WindowChoice>();
        var skipped = new List<string>();   // every rejection becomes a log line
        int me = Environment.ProcessId;

        // Returning true from the callback moves EnumWindows on to the next window, so every early
        // return just skips the current one.
        Native.EnumWindows((h, _) =>
        {
            string title = "";
            try
            {
                if (!Native.IsWindowVisible(h)) return true;  // hidden windows

                int len = Native.GetWindowTextLength(h);
                if (len == 0) return true;                    // no title → background junk
                // The capacity is one more than the title length to leave room for the terminating
                // null character.
                var sb = new StringBuilder(len + 1);
                Native.GetWindowText(h, sb, sb.Capacity);
                title = sb.ToString();

                // Why a window is left out (or a cheap check that has to go first):
                string? reason = null;
                // The checks are chained with else-if, so only the first matching reason is
                // recorded; attribute 14 is the cloaked state, read only when the DWM call returns
                // success.
                if (Native.IsIconic(h)) reason = "minimized";
                else if (Native.GetWindow(h, 4 /*GW_OWNER*/) != 0) reason = "owned";
                else if ((Native.GetWindowLong(h, -20) & 0x80) != 0) reason = "tool window";   // WS_EX_TOOLWINDOW
                else if (Native.DwmGetWindowAttribute(h, 14, out int cloaked, 4) == 0 && cloaked != 0)
                    reason = "cloaked(" + cloaked + ")";
                else if (title is "Program Manager" or "Windows Input Experience")
                    reason = "shell";

                // The size and self checks run only when no earlier reason was found; for example
                // a 200x300 window is logged as "small 200x300".
                Native.GetWindowRect(h, out var rc);
                var frame = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
                if (reason is null && (frame.Width < 240 || frame.Height < 160))
                    reason = "small " + frame.Width + "x" + frame.Height;

                Native.GetWindowThreadProcessId(h, out uint pid);
                if (reason is null && pid == me) reason = "self";

                if (reason is not null) { skipped.Add("'" + title + "': " + reason); return true; }

                string app = "App", path = "";
                // Any failure reading the process is swallowed, leaving "App" and an empty path; a
                // non-blank file description replaces the process name.
                try { using var p = Diag.Process.GetProcessById((int)pid); app = p.ProcessName; path = p.MainModule?.FileName ?? ""; var desc = p.MainModule?.FileVersionInfo.FileDescription; if (!string.IsNullOrWhiteSpace(desc)) app = desc; } catch { }

                list.Add(new WindowChoice(h, app, title, path, IsFullScreen(h, rc)));
            }
            catch (Exception e)
            {
                // One bad window is named and skipped instead of dropping the whole enumeration.
                skipped.Add($"'{title}': error {e.GetType().Name}: {e.Message}");
            }
            return true;
        }, 0);

        // Sorted case-insensitively by AppName, then by Title with the default comparer.
        Log.Write($"window list: {list.Count} shown [{string.Join(" | ", list.Select(w => w.AppName + ": " + w.Title))}]; skipped [{string.Join(" | ", skipped)}]");
        // Sorted by the fields shown in the picker.
        return list.OrderBy(w => w.AppName, StringComparer.OrdinalIgnoreCase).ThenBy(w => w.Title).ToList();
    }

    /// <summary>True when the window covers its whole monitor.</summary>
    private static bool IsFullScreen(nint h, Native.RECT r)
    {
        nint monitor = Native.MonitorFromWindow(h, 2);  // nearest monitor
        var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        // If the monitor's info can't be read, the window is treated as not full screen; a
        // rectangle that reaches past the monitor edges still counts.
        if (!Native.GetMonitorInfo(monitor, ref mi)) return false;
        return r.Left <= mi.rcMonitor.Left && r.Top <= mi.rcMonitor.Top
            && r.Right >= mi.rcMonitor.Right && r.Bottom >= mi.rcMonitor.Bottom;
    }

    public static Rectangle? Frame(nint h)  // window rect in screen coords
    {
        // Null when the handle no longer names a window or its rectangle can't be read.
        if (!Native.IsWindow(h) || !Native.GetWindowRect(h, out var r)) return null;
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    public static bool IsVisibleNow(nint h) =>
        Native.IsWindow(h) && Native.IsWindowVisible(h) && !Native.IsIconic(h)
        && (Native.DwmGetWindowAttribute(h, 14, out int c, 4) != 0 || c == 0); // DWMWA_CLOAKED

    public static Shot Capture(nint h)
    {
        if (!Native.IsWindow(h)) throw new CueException("the window was closed");
        if (Native.IsIconic(h)) throw new CueException("the window is minimized");

        // The window can close between the checks above and this call, so a missing frame is
        // reported the same way.
        if (Frame(h) is not { } frame) throw new CueException("the window was closed");
        if (frame.Width < 2 || frame.Height < 2) throw new CueException("the window is too small");

        using var bmp = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            nint hdc = g.GetHdc();
            Native.PrintWindow(h, hdc, 2); // PW_RENDERFULLCONTENT — works behind other windows
            g.ReleaseHdc(hdc);
        }
        // When the render looks blank, the screen pixels at the frame are copied instead, which
        // include any window overlapping it.
        if (IsBlank(bmp))
        {
            using var g2 = Graphics.FromImage(bmp);
            g2.CopyFromScreen(frame.Left, frame.Top, 0, 0, frame.Size); // fallback: what's on screen there
        }

        // Both the JPEG and the fingerprint are built from the same bitmap before it is disposed.
        return new Shot(EncodeJpeg(bmp), new Fingerprint(bmp), frame);
    }

    static bool IsBlank(Bitmap b)
    {
        // Samples a 20x20 grid at fractions i/21, staying off the edges; a 2100-pixel-wide bitmap
        // is sampled at x = 100, 200, ..., 2000.
        int bright = 0;
        for (int i = 1; i <= 20; i++)
            for (int j = 1; j <= 20; j++)
            {
                var c = b.GetPixel(b.Width * i / 21, b.Height * j / 21);
                if (c.R + c.G + c.B > 30) bright++;
            }
        // A sample is bright when R + G + B exceeds 30, and the image is blank when fewer than 4
        // of the 400 samples are bright.
        return bright < 4;
    }

    public static byte[] EncodeJpeg(Bitmap image, int maxSide = 2000, long quality = 88)
    {
        var bmp = image;
        Bitmap? resized = null;
        int longest = Math.Max(image.Width, image.Height);
        if (longest > maxSide)
        {
            // The longest side is scaled to maxSide and the other side truncated; a 4000x3000
            // image becomes 2000x1500.
            double scale = (double)maxSide / longest;
            resized = new Bitmap((int)(image.Width * scale), (int)(image.Height * scale), PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(resized);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, 0, 0, resized.Width, resized.Height);
            bmp = resized;
        }
        try
        {
            var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            using var ms = new MemoryStream();
            bmp.Save(ms, enc, ps);
            return ms.ToArray();
        }
        finally { resized?.Dispose(); }
    }
}
