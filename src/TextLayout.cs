using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

namespace ScreenShot
{
    /// <summary>
    /// Lays out the editor's text notes: wrapping to the box width, caret hit-testing and drawing,
    /// with a font that has the glyphs of CJK text. Sizes are in pixels.
    /// </summary>
    internal static class TextLayout
    {
        /// <summary>One wrapped line: where it starts in the text, and its characters without the line break.</summary>
        public class Line { public int Start; public string Text; }

        private static readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));
        private static readonly StringFormat format = MakeFormat();

        private static StringFormat MakeFormat()
        {
            StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return f;
        }

        public static Font MakeFont(float size, string text)
        {
            return new Font(Localizer.HasCjk(text) ? "Microsoft YaHei" : "Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public static float LineHeight(float size) { return (float)Math.Ceiling(size * 1.35f); }

        public static float Width(string text, Font font)
        {
            if (text.Length == 0) return 0;
            lock (measure) return measure.MeasureString(text, font, PointF.Empty, format).Width;
        }

        /// <summary>
        /// Breaks at line breaks, then wherever the next word would pass width: after a space, before
        /// a CJK character, or inside a word that is wider than the box. Never empty.
        /// </summary>
        public static List<Line> Wrap(string text, Font font, float width)
        {
            List<Line> lines = new List<Line>();
            int start = 0;
            while (true)
            {
                int end = text.IndexOf('\n', start);
                int stop = end < 0 ? text.Length : end;
                // "\r\n" from the TextBox: the '\r' belongs to neither line.
                int para = stop > start && text[stop - 1] == '\r' ? stop - 1 : stop;
                WrapParagraph(text, start, para, font, width, lines);
                if (end < 0) return lines;
                start = end + 1;
            }
        }

        private static void WrapParagraph(string text, int start, int end, Font font, float width, List<Line> lines)
        {
            while (true)
            {
                int fit = start;
                while (fit < end && Width(text.Substring(start, fit - start + 1), font) <= width) fit++;
                if (fit >= end) { lines.Add(new Line { Start = start, Text = text.Substring(start, end - start) }); return; }
                int cut = fit;
                // Back to the last break opportunity; spaces stay at the end of their line.
                for (int i = fit; i > start; i--)
                    if (text[i] == ' ' || Localizer.IsCjk(text[i]) || Localizer.IsCjk(text[i - 1])) { cut = i; break; }
                while (cut < end && text[cut] == ' ') cut++;
                if (cut == start) cut = start + 1;
                lines.Add(new Line { Start = start, Text = text.Substring(start, cut - start) });
                start = cut;
            }
        }

        /// <summary>The line that holds the text index: the last one starting at or before it.</summary>
        public static int LineOf(List<Line> lines, int index)
        {
            int li = 0;
            for (int i = 0; i < lines.Count; i++) if (lines[i].Start <= index) li = i;
            return li;
        }

        /// <summary>The text index nearest to a point given relative to the box's top left.</summary>
        public static int HitTest(string text, float width, float size, PointF p)
        {
            using (Font f = MakeFont(size, text))
            {
                List<Line> lines = Wrap(text, f, width);
                int li = Math.Max(0, Math.Min(lines.Count - 1, (int)Math.Floor(p.Y / LineHeight(size))));
                Line line = lines[li];
                int best = 0; float bestD = float.MaxValue;
                for (int o = 0; o <= line.Text.Length; o++)
                {
                    float d = Math.Abs(Width(line.Text.Substring(0, o), f) - p.X);
                    if (d < bestD) { bestD = d; best = o; }
                }
                // A caret after a wrapping space would show at the start of the next line.
                if (li < lines.Count - 1 && best == line.Text.Length && best > 0) best--;
                return line.Start + best;
            }
        }

        public static void Draw(Graphics g, string text, PointF at, float width, Color color, float size)
        {
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (Font f = MakeFont(size, text))
            using (SolidBrush b = new SolidBrush(color))
            {
                List<Line> lines = Wrap(text, f, width);
                float lh = LineHeight(size);
                for (int i = 0; i < lines.Count; i++)
                    g.DrawString(lines[i].Text, f, b, at.X, at.Y + i * lh + (lh - size * 1.2f) / 2, format);
            }
        }
    }
}
