// Stand-in for the few Windows Runtime types that Ocr calls (Windows.Media.Ocr and the imaging
// and stream types around it), which do not exist off Windows. Recognition is handed to Debian's
// tesseract ("tesseract <png> stdout tsv"); without tesseract, or with no language for it, the
// engine has no language and TryCreateFromUserProfileLanguages gives null, as Windows does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Rect { public double X, Y, Width, Height; }

    /// <summary>
    /// Here a sealed class holding a Task, unlike Windows, where IAsyncOperation&lt;T&gt; is an
    /// interface with its own status, Completed handler and GetResults; here only AsTask reaches
    /// the result.
    /// </summary>
    public sealed class IAsyncOperation<T> { internal Task<T> Task; }
}

namespace Windows.Storage.Streams
{
    public sealed class IRandomAccessStream { internal Stream Stream; }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream s) { return new IRandomAccessStream { Stream = s }; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op) { return op.Task; }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        internal Bitmap Bitmap;
        public void Dispose() { Bitmap.Dispose(); }
    }

    public sealed class BitmapDecoder
    {
        private Stream stream;
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream s)
        {
            return new IAsyncOperation<BitmapDecoder> { Task = Task.FromResult(new BitmapDecoder { stream = s.Stream }) };
        }
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return new IAsyncOperation<SoftwareBitmap> { Task = Task.FromResult(new SoftwareBitmap { Bitmap = new Bitmap(stream) }) };
        }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord { public string Text { get; internal set; } public Rect BoundingRect { get; internal set; } }

    public sealed class OcrLine
    {
        public string Text { get; internal set; }
        public IReadOnlyList<OcrWord> Words { get; internal set; }
    }

    /// <summary>
    /// Only Lines here; the Windows OcrResult also gives the whole Text and TextAngle.
    /// </summary>
    public sealed class OcrResult { public IReadOnlyList<OcrLine> Lines { get; internal set; } }

    public sealed class OcrEngine
    {
        private string lang;

        private static string Tesseract(string args)
        {
            ProcessStartInfo si = new ProcessStartInfo("tesseract", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(si))
            {
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Null when tesseract is missing or knows no language but its script detector.</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            string list;
            try { list = Tesseract("--list-langs"); }
            catch (System.ComponentModel.Win32Exception) { return null; }
            List<string> langs = new List<string>();
            foreach (string l in list.Split('\n'))
            {
                string t = l.Trim();
                if (t.Length > 0 && !t.Contains(" ") && !t.EndsWith(":") && t != "osd") langs.Add(t);
            }
            if (langs.Count == 0) return null;
            // Windows picks a language from the user profile's list; this stub ignores the profile
            // and joins every language tesseract lists, except osd, with "+" for its -l option.
            return new OcrEngine { lang = string.Join("+", langs) };
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new IAsyncOperation<OcrResult> { Task = Task.Run(() => Recognize(bitmap)) };
        }

        // tsv columns: level page block par line word left top width height conf text; level 5 is a word.
        private OcrResult Recognize(SoftwareBitmap bitmap)
        {
            string png = Path.GetTempFileName() + ".png";
            try
            {
                bitmap.Bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                List<OcrLine> lines = new List<OcrLine>();
                string key = null;
                List<OcrWord> words = null;
                foreach (string row in Tesseract("\"" + png + "\" stdout -l " + lang + " tsv").Split('\n'))
                {
                    string[] c = row.TrimEnd('\r').Split('\t');
                    if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                    string k = c[2] + "." + c[3] + "." + c[4];
                    if (k != key)
                    {
                        key = k; words = new List<OcrWord>();
                        lines.Add(new OcrLine { Words = words });
                    }
                    words.Add(new OcrWord
                    {
                        Text = c[11],
                        BoundingRect = new Rect { X = Num(c[6]), Y = Num(c[7]), Width = Num(c[8]), Height = Num(c[9]) }
                    });
                }
                foreach (OcrLine l in lines)
                {
                    List<string> t = new List<string>();
                    foreach (OcrWord w in l.Words) t.Add(w.Text);
                    l.Text = string.Join(" ", t);
                }
                return new OcrResult { Lines = lines };
            }
            finally { File.Delete(png); }
        }

        private static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
    }
}
