using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ScreenShot
{
    /// <summary>Text recognition through the Windows OCR engine, in the user's languages.</summary>
    internal static class Ocr
    {
        public class Line { public string Text; public RectangleF Rect; }

        /// <summary>The lines found in the bitmap, each with the box around its words, in bitmap pixels.</summary>
        public static List<Line> Recognize(Bitmap bitmap)
        {
            OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null) throw new InvalidOperationException(Localizer.Localize("ocr.nolang"));
            List<Line> lines = new List<Line>();
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                BitmapDecoder decoder = BitmapDecoder.CreateAsync(ms.AsRandomAccessStream()).AsTask().Result;
                using (SoftwareBitmap sb = decoder.GetSoftwareBitmapAsync().AsTask().Result)
                {
                    OcrResult result = engine.RecognizeAsync(sb).AsTask().Result;
                    foreach (OcrLine l in result.Lines)
                    {
                        RectangleF r = RectangleF.Empty;
                        foreach (OcrWord w in l.Words)
                        {
                            RectangleF wr = new RectangleF((float)w.BoundingRect.X, (float)w.BoundingRect.Y, (float)w.BoundingRect.Width, (float)w.BoundingRect.Height);
                            r = r.IsEmpty ? wr : RectangleF.Union(r, wr);
                        }
                        lines.Add(new Line { Text = l.Text, Rect = r });
                    }
                }
            }
            return lines;
        }
    }
}
