/*
 * Captures a screen rectangle into a JPEG or PNG file, optionally scaled down to a maximum width
 * with the aspect ratio kept. GrabJpeg and GrabPng clamp the sizes, create the output folder and
 * compute the output size, then call CaptureBitmap. CaptureBitmap tries a GDI StretchBlt when
 * scaling, then GDI+ CopyFromScreen with bilinear resizing, and then the GDI path once more.
 * CaptureStretch releases every GDI handle it creates in its finally block. GrabResult reports the
 * saved image's path and actual size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

internal static class NativeScreenshot
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int w, int h,
        IntPtr hdcSrc, int xSrc, int ySrc, int rop);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest,
        IntPtr hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, int rop);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdi);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    /// <summary>
    /// SRCCOPY copies source pixels unchanged. HALFTONE makes StretchBlt average source pixels when
    /// shrinking, rather than dropping them.
    /// </summary>
    private const int SRCCOPY = 0x00CC0020;
    private const int HALFTONE = 4;

    /// <summary>
    /// Every returned GrabResult has Ok set to true, because failures throw instead.
    /// </summary>
    internal sealed class GrabResult
    {
        public bool Ok;
        public string Path;
        public int Width;
        public int Height;
    }

    public static GrabResult GrabJpeg(string outPath, int x, int y, int width, int height, int quality = 92, int maxWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(outPath)) throw new ArgumentException("outPath");
        // Zero or negative sizes become 1. Quality is clamped to 40..100, so 10 becomes 40 and 150
        // becomes 100.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        quality = Math.Max(40, Math.Min(100, quality));

        // A bare file name gives an empty directory, so nothing is created and the file is written
        // relative to the current directory.
        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        int outW = width;
        int outH = height;
        // Only shrinks the image. For example, 2560x1440 with maxWidth 1280 gives outH =
        // round(1440 × 0.5) = 720. A maxWidth of 0, or one at least as large as width, keeps the
        // full size.
        if (maxWidth > 0 && width > maxWidth)
        {
            outW = maxWidth;
            outH = Math.Max(1, (int)Math.Round(height * (maxWidth / (double)width)));
        }

        using (var bmp = CaptureBitmap(x, y, width, height, outW, outH))
        {
            if (bmp == null) throw new InvalidOperationException("capture-empty");
            SaveJpeg(bmp, outPath, quality);
            return new GrabResult { Ok = true, Path = outPath, Width = bmp.Width, Height = bmp.Height };
        }
    }

    /// <summary>
    /// Same flow as GrabJpeg, but saves lossless PNG, so there is no quality setting.
    /// </summary>
    public static GrabResult GrabPng(string outPath, int x, int y, int width, int height, int maxWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(outPath)) throw new ArgumentException("outPath");
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        int outW = width;
        int outH = height;
        // Same scaling rule as GrabJpeg: a 1000x600 grab with maxWidth 500 is saved as 500x300.
        if (maxWidth > 0 && width > maxWidth)
        {
            outW = maxWidth;
            outH = Math.Max(1, (int)Math.Round(height * (maxWidth / (double)width)));
        }

        using (var bmp = CaptureBitmap(x, y, width, height, outW, outH))
        {
            if (bmp == null) throw new InvalidOperationException("capture-empty");
            bmp.Save(outPath, ImageFormat.Png);
            return new GrabResult { Ok = true, Path = outPath, Width = bmp.Width, Height = bmp.Height };
        }
    }

    /// <summary>
    /// The output size is clamped again here because CaptureBitmap can also be reached with an
    /// unclamped outW or outH.
    /// </summary>
    private static Bitmap CaptureBitmap(int x, int y, int srcW, int srcH, int outW, int outH)
    {
        outW = Math.Max(1, outW);
        outH = Math.Max(1, outH);
        var needResize = outW != srcW || outH != srcH;

        // When resizing, the GDI stretch is tried first. A failure is only logged, and the code
        // falls through to CopyFromScreen.
        if (needResize)
        {
            try { return CaptureStretch(x, y, srcW, srcH, outW, outH); }
            catch (Exception ex) { Console.Error.WriteLine("[screenshot] StretchBlt failed: " + ex.Message); }
        }

        Bitmap full = null, scaled = null;
        try
        {
            full = new Bitmap(srcW, srcH, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(full))
                g.CopyFromScreen(x, y, 0, 0, new Size(srcW, srcH), CopyPixelOperation.SourceCopy);
            // Without a resize, the full bitmap goes straight to the caller, who disposes it.
            if (!needResize) return full;

            scaled = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(scaled))
            {
                // SourceCopy overwrites pixels instead of blending alpha. The HighSpeed and
                // Bilinear settings favour speed over quality.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                g.DrawImage(full, 0, 0, outW, outH);
            }
            // The unscaled bitmap is no longer needed once it is drawn. If an exception occurs,
            // the catch disposes both bitmaps before the final attempt.
            full.Dispose();
            return scaled;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[screenshot] CopyFromScreen failed: " + ex.Message);
            if (scaled != null) scaled.Dispose();
            if (full != null) full.Dispose();
        }

        // The last attempt has no try block, so its exception reaches the caller. With equal sizes
        // it uses BitBlt. When a resize was needed, it repeats the StretchBlt that may already
        // have failed.
        return CaptureStretch(x, y, srcW, srcH, outW, outH);
    }

    private static Bitmap CaptureStretch(int x, int y, int srcW, int srcH, int outW, int outH)
    {
        // Copies from the desktop window's DC, so x and y are screen coordinates.
        var hDesk = GetDesktopWindow();
        var hSrc = GetWindowDC(hDesk);
        if (hSrc == IntPtr.Zero)
            throw new InvalidOperationException("GetWindowDC failed");
        IntPtr dstDc = IntPtr.Zero;
        IntPtr hBmp = IntPtr.Zero;
        IntPtr oldBmp = IntPtr.Zero;
        try
        {
            dstDc = CreateCompatibleDC(hSrc);
            hBmp = CreateCompatibleBitmap(hSrc, outW, outH);
            // The previous bitmap is kept so it can be selected back, because hBmp must not stay
            // selected in the DC when it is deleted.
            oldBmp = SelectObject(dstDc, hBmp);
            SetStretchBltMode(dstDc, HALFTONE);
            bool ok;
            // Equal sizes use a plain BitBlt. Otherwise StretchBlt scales srcW x srcH into outW x
            // outH in HALFTONE mode.
            if (outW == srcW && outH == srcH)
                ok = BitBlt(dstDc, 0, 0, outW, outH, hSrc, x, y, SRCCOPY);
            else
                ok = StretchBlt(dstDc, 0, 0, outW, outH, hSrc, x, y, srcW, srcH, SRCCOPY);
            if (!ok) throw new InvalidOperationException("BitBlt/StretchBlt failed");
            // Deselects hBmp before copying it and clears oldBmp so that finally does not select
            // it again. Image.FromHbitmap makes its own copy, which is why hBmp can still be
            // deleted in finally.
            SelectObject(dstDc, oldBmp);
            oldBmp = IntPtr.Zero;
            return Image.FromHbitmap(hBmp);
        }
        finally
        {
            if (oldBmp != IntPtr.Zero) SelectObject(dstDc, oldBmp);
            if (hBmp != IntPtr.Zero) DeleteObject(hBmp);
            if (dstDc != IntPtr.Zero) DeleteDC(dstDc);
            // Runs on every path, including the early throws after GetWindowDC succeeded.
            ReleaseDC(hDesk, hSrc);
        }
    }

    private static void SaveJpeg(Bitmap bmp, string path, int quality)
    {
        // Looks up the JPEG encoder by its format GUID. If none is found, it saves with the
        // default quality.
        ImageCodecInfo jpeg = null;
        foreach (var enc in ImageCodecInfo.GetImageEncoders())
        {
            if (enc.FormatID == ImageFormat.Jpeg.Guid)
            {
                jpeg = enc;
                break;
            }
        }
        if (jpeg == null)
        {
            bmp.Save(path, ImageFormat.Jpeg);
            return;
        }
        using (var ps = new EncoderParameters(1))
        {
            // Encoder.Quality takes a long value. GrabJpeg has already clamped it to 40..100.
            ps.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
            bmp.Save(path, jpeg, ps);
        }
    }
}
