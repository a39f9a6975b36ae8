/*
 * Stand-in for the Windows OCR API (Windows.Media.Ocr and the WinRT types around it) that Ocr.cs
 * calls: only those members. Recognition is handed to Debian's tesseract (tesseract-ocr with
 * tesseract-ocr-kor): the bitmap is written as a PNG, tesseract prints its words as TSV, and each
 * word comes back with its box, grouped into lines as tesseract found them. An engine is made only
 * when tesseract runs and has the language's data.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Windows.Foundation
{
    public struct Rect
    {
        public double X, Y, Width, Height;
    }

    /// <summary>비동기 작업 (AsTask 로 기다린다)</summary>
    public sealed class IAsyncOperation<T>
    {
        readonly Func<T> _run;
        internal IAsyncOperation(Func<T> run) => _run = run;
        public Task<T> AsTask() => Task.Run(_run);
    }
}

namespace Windows.Storage.Streams
{
    public sealed class IBuffer
    {
        internal readonly byte[] Bytes;
        internal IBuffer(byte[] b) => Bytes = b;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] a) => new(a);
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public string LanguageTag { get; }
        public Language(string tag) => LanguageTag = tag;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0 }

    /// <summary>BGRA8 픽셀 버퍼</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        internal byte[] Px;
        public SoftwareBitmap(BitmapPixelFormat f, int w, int h, BitmapAlphaMode a) { PixelWidth = w; PixelHeight = h; Px = new byte[w * h * 4]; }
        public void CopyFromBuffer(Windows.Storage.Streams.IBuffer b) => Array.Copy(b.Bytes, Px, Math.Min(b.Bytes.Length, Px.Length));
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord { public string Text { get; init; } = ""; public Rect BoundingRect { get; init; } }
    public sealed class OcrLine { public List<OcrWord> Words { get; } = new(); }
    public sealed class OcrResult { public List<OcrLine> Lines { get; } = new(); }

    /// <summary>tesseract 로 글자를 읽는 OCR 엔진</summary>
    public sealed class OcrEngine
    {
        readonly string _lang;
        OcrEngine(string lang) => _lang = lang;

        // 한국어 인식기는 로마자도 읽으므로 kor+eng
        static readonly Dictionary<string, string> Tess = new() { ["ko"] = "kor+eng", ["en"] = "eng" };

        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language l) =>
            Tess.TryGetValue(l.LanguageTag.Split('-')[0], out var t) && t.Split('+').All(Langs().Contains) ? new OcrEngine(t) : null;

        public static OcrEngine? TryCreateFromUserProfileLanguages() =>
            Langs().Contains("eng") ? new OcrEngine("eng") : null;

        /// <summary>tesseract 가 가진 언어 (없으면 빈 목록)</summary>
        static List<string> Langs()
        {
            try { return [.. Run("--list-langs").Split('\n').Skip(1).Select(s => s.Trim())]; }
            catch { return []; }
        }

        static string Run(string args)
        {
            var psi = new ProcessStartInfo("tesseract", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap sb) => new(() =>
        {
            var png = Path.Combine(Path.GetTempPath(), "ocr_" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var bmp = new Bitmap(sb.PixelWidth, sb.PixelHeight, PixelFormat.Format32bppArgb))
                {
                    var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    for (int y = 0; y < bmp.Height; y++) Marshal.Copy(sb.Px, y * bmp.Width * 4, d.Scan0 + y * d.Stride, bmp.Width * 4);
                    bmp.UnlockBits(d);
                    bmp.Save(png, ImageFormat.Png);
                }
                // TSV: level page block par line word left top width height conf text
                var res = new OcrResult();
                var lines = new Dictionary<string, OcrLine>();
                foreach (var row in Run($"\"{png}\" stdout -l {_lang} --psm 6 tsv").Split('\n').Skip(1))
                {
                    var c = row.TrimEnd('\r').Split('\t');
                    if (c.Length < 12 || c[0] != "5" || c[11].Trim() == "") continue;
                    var key = c[2] + "." + c[3] + "." + c[4];
                    if (!lines.TryGetValue(key, out var ln)) { lines[key] = ln = new OcrLine(); res.Lines.Add(ln); }
                    ln.Words.Add(new OcrWord
                    {
                        Text = c[11].Trim(),
                        BoundingRect = new Rect { X = double.Parse(c[6]), Y = double.Parse(c[7]), Width = double.Parse(c[8]), Height = double.Parse(c[9]) },
                    });
                }
                return res;
            }
            finally { try { File.Delete(png); } catch { } }
        });
    }
}
