/*
 * Runs Windows OCR on an image file and returns the recognized text, trimmed. RecognizeFile checks
 * that the file exists and then blocks on RecognizeFileAsync. Any failure there is wrapped in an
 * InvalidOperationException whose message starts with ocr-failed. The async path gets an engine
 * from CreateEngine, decodes the file into a SoftwareBitmap and recognizes it. CreateEngine tries
 * the preferred language first, then the user profile languages, then a fixed list of tags.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

internal static class NativeOcr
{
    public static string RecognizeFile(string path, string preferLang)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException("ocr-file-missing");
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException. That keeps ex.Message below meaningful, so an engine failure
            // surfaces as "ocr-failed: ocr-engine-unavailable".
            return RecognizeFileAsync(path, preferLang).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("ocr-failed: " + ex.Message, ex);
        }
    }

    private static async Task<string> RecognizeFileAsync(string path, string preferLang)
    {
        var engine = CreateEngine(preferLang);
        if (engine == null)
            throw new InvalidOperationException("ocr-engine-unavailable");

        var file = await StorageFile.GetFileFromPathAsync(path);
        using (var stream = await file.OpenAsync(FileAccessMode.Read))
        {
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var bitmap = await decoder.GetSoftwareBitmapAsync();
            // Converts to premultiplied Bgra8 only when the decoder produced some other format or
            // alpha mode.
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                bitmap.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
            {
                bitmap = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            }
            var result = await engine.RecognizeAsync(bitmap);
            // A null result or null text both come back as an empty string.
            return result != null ? (result.Text ?? "").Trim() : "";
        }
    }

    private static OcrEngine CreateEngine(string preferLang)
    {
        var lang = (preferLang ?? "").Trim().ToLowerInvariant();
        // Only the first two letters are used, after lowercasing, so "EN-us" becomes the tag "en".
        // Shorter or blank input skips straight to the profile languages.
        if (lang.Length >= 2)
        {
            try
            {
                var tag = new Language(lang.Substring(0, 2));
                var fromTag = OcrEngine.TryCreateFromLanguage(tag);
                if (fromTag != null) return fromTag;
            }
            catch { /* ignore */ }
        }
        try
        {
            var profile = OcrEngine.TryCreateFromUserProfileLanguages();
            if (profile != null) return profile;
        }
        catch { /* ignore */ }
        // Each tag has its own try block, so an exception for one tag does not stop the next from
        // being tried.
        foreach (var tag in new[] { "ru", "en", "uk" })
        {
            try
            {
                var fromTag = OcrEngine.TryCreateFromLanguage(new Language(tag));
                if (fromTag != null) return fromTag;
            }
            catch { /* ignore */ }
        }
        // Null makes RecognizeFileAsync throw ocr-engine-unavailable.
        return null;
    }
}
