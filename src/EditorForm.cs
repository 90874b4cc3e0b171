/*
 * Runs an editor window over a captured bitmap, and closes with DialogResult OK or Cancel. The
 * user picks a tool on a custom toolbar and then clicks or drags on a scaled canvas. Each finished
 * mark becomes an Annotation, stored in image pixel coordinates and appended to the ordered items
 * list. OnCanvasPaint draws the bitmap and every annotation under a translate-and-scale transform.
 * Render replays the same DrawAll at full size and can wrap the result in a gradient frame. Tool
 * option indices are read from Settings at startup and written back on every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ScreenShot
{
    // 截图编辑窗口：标注工具、美化背景与翻译
    class EditorForm : Form
    {
        /// <summary>
        /// Alpha given to every marker stroke, whatever the chosen color's own alpha is, so
        /// highlighter strokes let the screenshot show through.
        /// </summary>
        const int MarkerAlpha = 110;
        /// <summary>
        /// Translucent black shared by the offset drop shadows under arrows, rectangles and number
        /// badges.
        /// </summary>
        static readonly Color ShadowColor = Color.FromArgb(70, 0, 0, 0);

        /// <summary>
        /// markerColor indexes this palette and is clamped to its length at startup;
        /// MarkerColorNames must list its labels in the same order.
        /// </summary>
        static readonly Color[] MarkerColors = { Color.FromArgb(255, 222, 0), Color.FromArgb(52, 220, 90), Color.FromArgb(255, 70, 190) };
        /// <summary>
        /// Widths are in image pixels because strokes are drawn under the canvas scale transform;
        /// at a display scale of 0.5, an 18 px stroke looks 9 px wide on screen.
        /// </summary>
        static readonly float[] MarkerWidths = { 10, 18, 30 };
        /// <summary>
        /// Shared by the text, arrow, rectangle and number tools. Text uses its own textColor
        /// index, while arrow, rectangle and number badge all read penColor.
        /// </summary>
        static readonly Color[] PenColors = { Color.FromArgb(255, 59, 48), Color.FromArgb(255, 204, 0), Color.FromArgb(10, 132, 255), Color.FromArgb(52, 199, 89), Color.FromArgb(20, 20, 20), Color.White };
        /// <summary>
        /// This table and the four below each have exactly three entries, matching the Clamp(...,
        /// 2) limit the constructor applies to their index fields.
        /// </summary>
        static readonly float[] PenWidths = { 3, 5, 8 };
        static readonly float[] TextSizes = { 16, 24, 36 };
        static readonly float[] NumberRadii = { 12, 16, 22 };
        /// <summary>
        /// Divisors for pixelation. A 220×110 selection with the middle factor 18 is reduced to
        /// 12×6 pixels before being enlarged back, so a larger factor gives coarser blocks.
        /// </summary>
        static readonly int[] BlurFactors = { 11, 18, 28 };
        /// <summary>
        /// Alpha of the black layer drawn outside spotlight rectangles, chosen by spotStrength.
        /// </summary>
        static readonly int[] SpotAlphas = { 110, 160, 210 };

        // 美化背景渐变
        static readonly Color[][] Gradients = {
            new[] { Color.FromArgb(10, 132, 255), Color.FromArgb(94, 92, 230) },  // 海洋
            new[] { Color.FromArgb(255, 94, 98),  Color.FromArgb(255, 183, 94) }, // 夕阳
            new[] { Color.FromArgb(17, 153, 142), Color.FromArgb(56, 239, 125) }, // 薄荷
            new[] { Color.FromArgb(142, 84, 233), Color.FromArgb(236, 72, 153) }, // 薰衣草
            new[] { Color.FromArgb(255, 154, 158), Color.FromArgb(250, 208, 196) },// 桃粉
            new[] { Color.FromArgb(40, 42, 48),   Color.FromArgb(78, 82, 92) },   // 石墨
        };

        /// <summary>
        /// These label arrays are rebuilt on every read, so they follow the current localization;
        /// each must keep the order of the color or gradient array it is paired with by index.
        /// </summary>
        static string[] MarkerColorNames { get { return new[] { Localizer.Localize("c.yellow"), Localizer.Localize("c.green"), Localizer.Localize("c.pink") }; } }
        static string[] PenColorNames { get { return new[] { Localizer.Localize("c.red"), Localizer.Localize("c.yellow"), Localizer.Localize("c.blue"), Localizer.Localize("c.green"), Localizer.Localize("c.black"), Localizer.Localize("c.white") }; } }
        static string[] GradientNames { get { return new[] { Localizer.Localize("g.ocean"), Localizer.Localize("g.sunset"), Localizer.Localize("g.mint"), Localizer.Localize("g.lavender"), Localizer.Localize("g.peach"), Localizer.Localize("g.graphite") }; } }
        static string[] Sizes3 { get { return new[] { Localizer.Localize("s.small"), Localizer.Localize("s.medium"), Localizer.Localize("s.large") }; } }
        static string[] Widths3 { get { return new[] { Localizer.Localize("w.thin"), Localizer.Localize("w.medium"), Localizer.Localize("w.thick") }; } }
        static string[] Blur3 { get { return new[] { Localizer.Localize("p.light"), Localizer.Localize("p.medium"), Localizer.Localize("p.strong") }; } }
        /// <summary>
        /// Dim strength reuses the same light / medium / strong labels as blur.
        /// </summary>
        static string[] Spot3 { get { return Blur3; } }

        /// <summary>
        /// Beauty and Translate put nothing on the canvas: OnCanvasDown returns for them, and only
        /// their toolbar option rows do work.
        /// </summary>
        enum Tool { Marker, Text, Arrow, Rect, Blur, Number, Spot, Beauty, Translate }

        // ---------- 已绘制的标注 ----------
        abstract class Annotation { public abstract void Draw(Graphics g); }

        /// <summary>
        /// Every Annotation draws in image pixel coordinates. The canvas applies offset and scale
        /// before calling Draw, and Render draws at 1:1, so the same object serves both preview and
        /// export.
        /// </summary>
        class Stroke : Annotation
        {
            /// <summary>
            /// Raw pointer positions in image coordinates. OnCanvasDown seeds two equal points, so
            /// the path has a segment even if the mouse never moves and a click still leaves a
            /// round dot.
            /// </summary>
            public List<PointF> Points = new List<PointF>();
            public Color Color;
            public float Width;
            public override void Draw(Graphics g)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The pen takes only the RGB of Color and replaces its alpha with MarkerAlpha;
                // round caps and joins keep sharp mouse turns from spiking.
                using (GraphicsPath p = new GraphicsPath())
                using (Pen pen = new Pen(Color.FromArgb(MarkerAlpha, Color), Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    p.AddLines(Points.ToArray());
                    g.DrawPath(pen, p);
                }
            }
        }

        class TextNote : Annotation
        {
            public PointF At;
            public float Width;
            public string Text;
            public Color Color;
            public float Size;
            /// <summary>
            /// Uses the same TextLayout.Draw call and parameters as PaintEditing, so committed text
            /// lands exactly where the live preview showed it.
            /// </summary>
            public override void Draw(Graphics g) { TextLayout.Draw(g, Text, At, Width, Color, Size); }
        }

        class ArrowShape : Annotation
        {
            public PointF From, To;
            public Color Color;
            public float Width;
            public override void Draw(Graphics g)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // 线条阴影，增强白底 / 浅色背景上的可见性
                float so = Math.Max(1f, Width * 0.3f);
                Paint(g, new PointF(From.X + so, From.Y + so), new PointF(To.X + so, To.Y + so), Width, ShadowColor);
                Paint(g, From, To, Width, Color);
            }
            /// <summary>
            /// Static so the toolbar can reuse it for the arrow tool icon with a small width.
            /// </summary>
            public static void Paint(Graphics g, PointF a, PointF b, float w, Color c)
            {
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                // An arrow shorter than one pixel is skipped, because dividing by a near-zero
                // length would produce unusable direction values.
                if (len < 1f) return;
                float ux = dx / len, uy = dy / len;
                // Head length is max(4.2 × width, 14) but no more than 70% of the arrow. For width
                // 5 and length 100: max(21, 14) = 21 and min(70, 21) = 21, so the head is 21 long
                // and back is 12.6.
                float head = Math.Min(len * 0.7f, Math.Max(w * 4.2f, 14f));
                float back = head * 0.6f;
                // bc is the center of the head's base; p1 and p2 sit back units on either side of
                // it, perpendicular to the shaft.
                PointF bc = new PointF(b.X - ux * head, b.Y - uy * head);
                PointF p1 = new PointF(bc.X - uy * back, bc.Y + ux * back);
                PointF p2 = new PointF(bc.X + uy * back, bc.Y - ux * back);
                // The shaft stops 80% of the way into the head, so its flat end is covered by the
                // triangle instead of poking past the tip.
                PointF shaftEnd = new PointF(b.X - ux * head * 0.8f, b.Y - uy * head * 0.8f);

                // A flat end cap keeps the shaft from bulging out of the sides of the head; the
                // round start cap softens the tail.
                using (Pen sp = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Flat })
                    g.DrawLine(sp, a, shaftEnd);
                using (GraphicsPath path = new GraphicsPath())
                using (SolidBrush br = new SolidBrush(c))
                using (Pen hp = new Pen(c, Math.Max(1f, w * 0.35f)) { LineJoin = LineJoin.Round })
                {
                    // The triangle is filled, then outlined with a thinner round-join pen, which
                    // slightly rounds the tip and base corners.
                    path.AddPolygon(new[] { b, p1, p2 });
                    g.FillPath(br, path);
                    g.DrawPath(hp, path);
                }
            }
        }

        class RectShape : Annotation
        {
            public RectangleF Rect;
            public Color Color;
            public float Width;
            public override void Draw(Graphics g)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The shadow is offset by the same formula as the arrow's (30% of width, at least
                // 1). The corner radius passed to Theme.Round is 1.2 × width.
                float o = Math.Max(1f, Width * 0.3f);
                RectangleF sr = Rect; sr.Offset(o, o);
                using (Pen sp = new Pen(ShadowColor, Width) { LineJoin = LineJoin.Round })
                using (GraphicsPath sg = Theme.Round(sr, Width * 1.2f))
                    g.DrawPath(sp, sg);
                using (Pen p = new Pen(Color, Width) { LineJoin = LineJoin.Round })
                using (GraphicsPath gp = Theme.Round(Rect, Width * 1.2f))
                    g.DrawPath(p, gp);
            }
        }

        /// <summary>
        /// Pixelation is rendered once, from the source screenshot, when the shape is created. It
        /// therefore shows the original pixels under the rectangle, not annotations drawn before
        /// it, and it holds a bitmap that Undo or Dispose must free.
        /// </summary>
        class BlurShape : Annotation
        {
            public Rectangle Rect;
            public Bitmap Cache;
            public static BlurShape Create(Bitmap src, Rectangle r, int factor)
            {
                // The selection is clipped to the image first. A rectangle under 2 px in either
                // direction after clipping yields null, and the caller then adds nothing.
                r.Intersect(new Rectangle(0, 0, src.Width, src.Height));
                if (r.Width < 2 || r.Height < 2) return null;
                // Reduced size is width / factor and height / factor, at least 1: 100×50 with
                // factor 18 becomes 5×2.
                int sw = Math.Max(1, r.Width / factor), sh = Math.Max(1, r.Height / factor);
                // small is sized to the full clipped selection; it receives the enlarged result.
                Bitmap small = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
                using (ImageAttributes wrap = new ImageAttributes())
                {
                    // 采样越界时镜像反射，避免边缘出现透明透底
                    wrap.SetWrapMode(WrapMode.TileFlipXY);
                    using (Bitmap t1 = new Bitmap(sw, sh, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g1 = Graphics.FromImage(t1))
                        {
                            g1.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            // First pass shrinks the selected region into the tiny t1 bitmap.
                            g1.DrawImage(src, new Rectangle(0, 0, sw, sh), r.X, r.Y, r.Width, r.Height, GraphicsUnit.Pixel, wrap);
                        }
                        using (Graphics g2 = Graphics.FromImage(small))
                        {
                            g2.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g2.PixelOffsetMode = PixelOffsetMode.Half;
                            // Second pass enlarges t1 back to the selection size with bicubic
                            // interpolation and half-pixel offset, which gives soft blocks instead
                            // of hard squares.
                            g2.DrawImage(t1, new Rectangle(0, 0, r.Width, r.Height), 0, 0, sw, sh, GraphicsUnit.Pixel, wrap);
                        }
                    }
                }
                return new BlurShape { Rect = r, Cache = small };
            }
            public override void Draw(Graphics g)
            {
                // Half-pixel offset matches how OnCanvasPaint draws the base image, so the cached
                // patch lines up with the pixels it covers. The previous mode is restored for
                // later annotations.
                PixelOffsetMode old = g.PixelOffsetMode;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(Cache, new Rectangle(Rect.X, Rect.Y, Cache.Width, Cache.Height));
                g.PixelOffsetMode = old;
            }
        }

        /// <summary>
        /// N is fixed when the badge is placed, from NextNumber.
        /// </summary>
        class NumberMark : Annotation
        {
            public PointF Center;
            public int N;
            public Color Color;
            public float Radius;
            public override void Draw(Graphics g)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Shadow offset is 8% of the radius, at least 1 px, and is shifted 1.5 times
                // further down than right.
                float r = Radius, o = Math.Max(1f, r * 0.08f);
                using (SolidBrush sb = new SolidBrush(ShadowColor))
                    g.FillEllipse(sb, Center.X - r + o, Center.Y - r + o * 1.5f, r * 2, r * 2);
                using (SolidBrush br = new SolidBrush(Color))
                    g.FillEllipse(br, Center.X - r, Center.Y - r, r * 2, r * 2);
                using (Pen pen = new Pen(Color.FromArgb(230, 255, 255, 255), Math.Max(1.5f, r * 0.12f)))
                    g.DrawEllipse(pen, Center.X - r, Center.Y - r, r * 2, r * 2);
                // Label color follows fill brightness. White (brightness 1.0) gets near-black
                // digits, while (255,204,0) has brightness 0.5 and gets white digits.
                Color fg = Color.GetBrightness() > 0.7f ? Color.FromArgb(20, 20, 20) : Color.White;
                // Two-digit numbers use 0.95 × radius instead of 1.15 × radius so they fit in the
                // circle.
                using (Font f = new Font("Segoe UI", r * (N >= 10 ? 0.95f : 1.15f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush tb = new SolidBrush(fg))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(N.ToString(), f, tb, new RectangleF(Center.X - r, Center.Y - r + r * 0.04f, r * 2, r * 2), sf);
            }
        }

        class SpotRect : Annotation
        {
            public RectangleF Rect;
            /// <summary>
            /// Draws nothing itself; DrawAll collects the Rect of every SpotRect and paints all of
            /// them in a single DrawSpots pass.
            /// </summary>
            public override void Draw(Graphics g) { }
        }

        // 翻译层：色块覆盖原文字并写入译文；作为普通标注参与撤销与导出
        class TranslationLayer : Annotation
        {
            /// <summary>
            /// Rect is in image pixels, Bg is the sampled background that covers the original
            /// words, Fg is the text color, and Size is the font size in pixels.
            /// </summary>
            public class Piece { public RectangleF Rect; public string Text; public Color Bg, Fg; public float Size; }
            public List<Piece> Pieces = new List<Piece>();

            public override void Draw(Graphics g)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                foreach (Piece p in Pieces)
                {
                    using (SolidBrush bb = new SolidBrush(p.Bg))
                    using (GraphicsPath path = Theme.Round(p.Rect, Math.Min(3f, p.Rect.Height / 4f)))
                        g.FillPath(bb, path);
                    // The font is chosen per piece from its text, so mixed-language layers use a
                    // CJK-capable face only where it is needed.
                    using (Font f = new Font(Localizer.HasCjk(p.Text) ? "Microsoft YaHei" : "Segoe UI", p.Size, FontStyle.Regular, GraphicsUnit.Pixel))
                    using (SolidBrush tb = new SolidBrush(p.Fg))
                    using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                        // 右侧多留余量，避免末尾字符被裁掉
                        g.DrawString(p.Text, f, tb, new RectangleF(p.Rect.X + 2, p.Rect.Y, p.Rect.Width + 20, p.Rect.Height), sf);
                }
            }
        }

        class CanvasPanel : Panel
        {
            /// <summary>
            /// Full double buffering keeps the many Invalidate calls during drags from flickering;
            /// ResizeRedraw repaints everything because the image is centered from the panel size.
            /// </summary>
            public CanvasPanel() { DoubleBuffered = true; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        }

        /// <summary>
        /// The source screenshot. Annotations are drawn over it and it is itself left unchanged;
        /// BlurShape.Create and StartTranslate read it.
        /// </summary>
        readonly Bitmap image;
        /// <summary>
        /// UI scale factor from Theme that multiplies every toolbar and chrome measurement in this
        /// class.
        /// </summary>
        readonly float ui = Theme.UI;
        /// <summary>
        /// baseScale is the fit-to-screen scale from the constructor, never above 1. scale is the
        /// one actually used, and UpdateScale can lower it further in beauty mode.
        /// </summary>
        float baseScale, scale;
        /// <summary>
        /// Draw order is list order; Undo removes from the end.
        /// </summary>
        readonly List<Annotation> items = new List<Annotation>();

        readonly ToolBar bar;
        readonly CanvasPanel canvas;
        readonly Font iconFont, bigIconFont;
        readonly System.Windows.Forms.Timer blink, statusTimer;
        /// <summary>
        /// optionsStart is the index in bar.Items where tool-specific option buttons begin, and
        /// optionsX is their starting x. BuildToolbar sets both and RebuildOptions replaces
        /// everything from that point.
        /// </summary>
        int optionsStart;
        float optionsX;

        // 工具选项
        Tool tool = Tool.Marker;
        /// <summary>
        /// Each index is 0..2 for the size, width and strength tables, or 0..length − 1 for
        /// palettes and gradients, as enforced by Clamp in the constructor.
        /// </summary>
        int markerColor = 0, markerWidth = 1, textColor = 0, textSize = 1,
            penColor = 0, penWidth = 1, numberSize = 1, blurStrength = 1, spotStrength = 1,
            beautyPreset = 0;
        /// <summary>
        /// When set, the canvas previews the gradient frame and Render adds it to the output.
        /// </summary>
        bool beauty;
        /// <summary>
        /// Set while a translation thread is running; StartTranslate ignores new requests until the
        /// UI-thread callback clears it.
        /// </summary>
        bool translating;
        /// <summary>
        /// Message shown in a pill at the top of the canvas; null hides it.
        /// </summary>
        string status;

        /// <summary>
        /// Non-null only between a marker press and release; OnCanvasMove appends points to it.
        /// </summary>
        Stroke currentStroke;
        /// <summary>
        /// dragging is true during a drag with the text, arrow, rect, blur or spot tool. dragA is
        /// the press point and dragB the current point, both in image coordinates.
        /// </summary>
        bool dragging;
        PointF dragA, dragB;
        /// <summary>
        /// Non-null while text is being edited. editAt and editWidth give the text box origin and
        /// wrap width in image pixels. caretOn is toggled by the blink timer.
        /// </summary>
        TextBox input;
        PointF editAt;
        float editWidth;
        bool caretOn;

        public EditorForm(Bitmap image)
        {
            this.image = image;
            Text = Localizer.Localize("ed.title") + "  " + image.Width + " × " + image.Height;
            Icon = AppIcon.Small();
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            // TopMost and a taskbar entry keep the editor visible above the windows it was
            // captured from.
            ShowInTaskbar = true; TopMost = true; KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Window;
            // Automatic scaling is off because every size is multiplied by ui by hand.
            AutoScaleMode = AutoScaleMode.None;

            iconFont = new Font("Segoe MDL2 Assets", 11.5f);
            bigIconFont = new Font("Segoe MDL2 Assets", 13.5f);

            // 记住上次选择
            markerColor = Clamp(Settings.GetInt("MarkerColor", 0), MarkerColors.Length - 1);
            // The limit of 2 matches the three-entry width, size and strength tables.
            markerWidth = Clamp(Settings.GetInt("MarkerWidth", 1), 2);
            textColor = Clamp(Settings.GetInt("TextColor", 0), PenColors.Length - 1);
            textSize = Clamp(Settings.GetInt("TextSize", 1), 2);
            penColor = Clamp(Settings.GetInt("PenColor", 0), PenColors.Length - 1);
            penWidth = Clamp(Settings.GetInt("PenWidth", 1), 2);
            numberSize = Clamp(Settings.GetInt("NumberSize", 1), 2);
            blurStrength = Clamp(Settings.GetInt("BlurStrength", 1), 2);
            spotStrength = Clamp(Settings.GetInt("SpotStrength", 1), 2);
            beautyPreset = Clamp(Settings.GetInt("BeautyPreset", 0), Gradients.Length - 1);
            // Beauty is stored as 1 for on; any other saved value means off.
            beauty = Settings.GetInt("Beauty", 0) == 1;

            int barH = (int)(54f * ui);
            bar = new ToolBar { Dock = DockStyle.Top, Height = barH };
            // BuildToolbar must run before minW is computed below, because it is what sets
            // optionsX.
            BuildToolbar(barH);

            // 按图片与屏幕初始大小
            float barW = 6 * (26 * ui + 2 * ui) + 4 * ui + 3 * (30 * ui + 2 * ui);
            // margin is the gap kept around the image on every side. barW above budgets the widest
            // option row: six 26-ui color dots and three 30-ui buttons, each with its 2-ui gap,
            // plus a 4-ui spacer, which is what the text and arrow tools lay out.
            float margin = 22 * ui;
            // The window is sized against the monitor under the cursor, not necessarily the
            // primary one.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Size noncl = SystemInformation.FrameBorderSize;
            int border = noncl.Width * 2 + 4;
            // border and vpad allow for the frame, caption and toolbar so that only the remaining
            // space is used for the image.
            int vpad = SystemInformation.CaptionHeight + noncl.Height * 2 + barH + 4;
            // Only 92% of the working area is used, minus the margins on both sides.
            float maxW = wa.Width * 0.92f - border - margin * 2, maxH = wa.Height * 0.92f - vpad - margin * 2;
            // Scale is capped at 1, so small captures show at 1:1. For a 3000×1200 image with maxW
            // 1700 and maxH 900, the scale is min(0.567, 0.75) = 0.567.
            baseScale = scale = Math.Min(1f, Math.Min(maxW / image.Width, maxH / image.Height));
            int cw = (int)Math.Round(image.Width * scale + margin * 2), ch = (int)Math.Round(image.Height * scale + margin * 2);
            // The minimum width keeps the option row beside the fixed buttons from being cut off.
            int minW = (int)(optionsX + barW + 14 * ui);

            // The Fill canvas is added before the top-docked bar. WinForms docks later-added
            // controls first, so the bar takes the top strip and the canvas fills what is left
            // below it.
            canvas = new CanvasPanel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
            canvas.Paint += OnCanvasPaint;
            canvas.MouseDown += OnCanvasDown;
            canvas.MouseMove += OnCanvasMove;
            canvas.MouseUp += OnCanvasUp;
            Controls.Add(canvas);
            Controls.Add(bar);
            // Height is at least 160 ui of canvas plus the toolbar, even for very short images.
            ClientSize = new Size(Math.Max(cw, minW), Math.Max(ch, (int)(160 * ui)) + barH);
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);

            // The caret blinks every 530 ms; status messages with autoHide clear after 3 s.
            blink = new System.Windows.Forms.Timer { Interval = 530 };
            blink.Tick += delegate { caretOn = !caretOn; canvas.Invalidate(); };
            statusTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            statusTimer.Tick += delegate { statusTimer.Stop(); status = null; canvas.Invalidate(); };

            // UpdateScale runs only now, because in beauty mode it fits to canvas.ClientSize,
            // which exists only after the canvas is created and the client size is set. SetTool
            // then builds the first option row.
            UpdateScale();
            SetTool(Tool.Marker);
        }

        /// <summary>
        /// Clamp(-1, 2) gives 0 and Clamp(5, 2) gives 2, so corrupt saved settings can't index past
        /// a table.
        /// </summary>
        static int Clamp(int v, int max) { return v < 0 ? 0 : (v > max ? max : v); }

        /// <summary>
        /// 9% of the shorter side, clamped to 32..96. An 800×600 capture gets 54, a 200×100 capture
        /// gets 32, and 2000×1500 gets 96.
        /// </summary>
        int BeautyPad { get { return (int)Math.Round(Math.Max(32, Math.Min(96, Math.Min(image.Width, image.Height) * 0.09))); } }
        /// <summary>
        /// 2% of the shorter side, clamped to 6..16; 800×600 gives 12.
        /// </summary>
        float BeautyRadius { get { return (float)Math.Max(6, Math.Min(16, Math.Min(image.Width, image.Height) * 0.02)); } }

        void UpdateScale()
        {
            scale = baseScale;
            // The canvas null check covers any call made before the constructor has created it.
            if (beauty && canvas != null)
            {
                float pad = BeautyPad, m = 12 * ui;
                float aw = canvas.ClientSize.Width - 2 * m, ah = canvas.ClientSize.Height - 2 * m;
                // In beauty mode the padded image must fit the canvas minus a 12-ui margin, and it
                // never grows past baseScale. An 800×600 image with pad 54 needs 908×708 at scale
                // 1.
                scale = Math.Min(baseScale, Math.Min(aw / (image.Width + 2 * pad), ah / (image.Height + 2 * pad)));
            }
        }

        // ---------- 绘制辅助（渐变 / 阴影 / 美化） ----------
        static void FillGradient(Graphics g, RectangleF r, Color[] c)
        {
            // The brush rectangle is 1 px larger on every side than the area filled, which keeps
            // the gradient's wrap-around seam outside the painted rectangle. 135° runs the first
            // color into the second diagonally.
            RectangleF gr = new RectangleF(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2);
            using (LinearGradientBrush b = new LinearGradientBrush(gr, c[0], c[1], 135f))
                g.FillRectangle(b, r);
        }

        /// <summary>
        /// Ten translucent layers are stacked from largest to smallest. Layer i is inflated by
        /// spread × i / 10 and pushed down by 35% of spread, so overlap makes the shadow darkest
        /// near the shape. With spread 20, the layers grow by 20, 18, … 2.
        /// </summary>
        static void SoftShadow(Graphics g, RectangleF r, float radius, float px, float spread)
        {
            int steps = 10;
            for (int i = steps; i >= 1; i--)
            {
                RectangleF rr = r;
                float e = spread * i / steps;
                rr.Inflate(e, e); rr.Offset(0, spread * 0.35f);
                Theme.Fill(g, rr, radius + e, Color.FromArgb(9, 0, 0, 0));
            }
        }

        /// <summary>
        /// Returns a new bitmap larger than flat by 2 × BeautyPad in each direction, and the caller
        /// owns it. flat is used as a texture and is not disposed here.
        /// </summary>
        Bitmap Beautify(Bitmap flat)
        {
            int pad = BeautyPad; float radius = BeautyRadius;
            Bitmap result = new Bitmap(flat.Width + 2 * pad, flat.Height + 2 * pad, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Beautify and the canvas preview use the same gradient, pad and radius, so the
                // export matches what the user saw, at full scale.
                FillGradient(g, new RectangleF(0, 0, result.Width, result.Height), Gradients[beautyPreset]);
                RectangleF img = new RectangleF(pad, pad, flat.Width, flat.Height);
                SoftShadow(g, img, radius, 1f, pad * 0.45f);
                using (TextureBrush tb = new TextureBrush(flat))
                using (GraphicsPath path = Theme.Round(img, radius))
                {
                    // Moving the texture origin to (pad, pad) lines up flat's pixel (0,0) with the
                    // corner of the rounded image area; without it the screenshot would appear
                    // shifted inside its frame.
                    tb.TranslateTransform(pad, pad);
                    g.FillPath(tb, path);
                }
                // A faint white outline separates the image edge from dark gradients.
                using (Pen edge = new Pen(Color.FromArgb(45, 255, 255, 255), 1f))
                using (GraphicsPath path = Theme.Round(img, radius))
                    g.DrawPath(edge, path);
            }
            return result;
        }

        // ---------- 顶栏构建 ----------
        ToolBar.Item AddItem(ref float x, float w, float h, Action<Graphics, ToolBar.Item> paint, Action click, string tip)
        {
            // Every item is 34 ui tall and centered in the bar. x advances by the width plus a
            // 2-ui gap, and the item is returned so callers can reshape its Bounds.
            float size = 34 * ui;
            ToolBar.Item it = new ToolBar.Item { Bounds = new RectangleF(x, (h - size) / 2, w, size), Paint = paint, Click = click, Tip = tip };
            bar.Items.Add(it);
            x += w + 2 * ui;
            return it;
        }

        /// <summary>
        /// Adds 8 ui of space, places the separator at a half pixel so a 1-px line lands on one
        /// pixel column, then adds 10 ui more.
        /// </summary>
        void AddSeparator(ref float x)
        {
            x += 8 * ui;
            bar.Separators.Add((float)Math.Round(x) + 0.5f);
            x += 10 * ui;
        }

        void PaintBg(Graphics g, ToolBar.Item it, bool selected)
        {
            // Selection wins over hover; Color.Empty means nothing is painted.
            Color bg = selected ? Theme.Selected : (it.Hover ? Theme.Hover : Color.Empty);
            if (bg != Color.Empty) Theme.Fill(g, it.Bounds, 8 * ui, bg);
        }

        /// <summary>
        /// Lays out the fixed part of the bar: save, cancel, undo, the seven canvas tools, then
        /// Beauty and Translate. It records where the tool options begin, and RebuildOptions
        /// rewrites only the items after that point.
        /// </summary>
        void BuildToolbar(int h)
        {
            float x = 12 * ui;
            float big = 38 * ui, side = 38 * ui;

            // 保存（强调按钮）
            ToolBar.Item saveBtn = AddItem(ref x, big, h, delegate(Graphics g, ToolBar.Item it)
            {
                // The radius is half the height, which makes a pill or circle; the save button
                // turns a darker blue while pressed.
                Theme.Fill(g, it.Bounds, it.Bounds.Height / 2, it.Down ? Color.FromArgb(0, 110, 220) : (it.Hover ? Theme.AccentHover : Theme.Accent));
                Theme.Glyph(g, "\uE73E", bigIconFont, Color.White, it.Bounds);
            }, delegate { Finish(DialogResult.OK); }, Localizer.Localize("tip.save"));
            // AddItem made the button 34 ui tall, so it is reset to a centered 38×38 square here.
            saveBtn.Bounds = new RectangleF(saveBtn.Bounds.X, (h - big) / 2, big, big);
            x += 4 * ui;

            ToolBar.Item cancelBtn = AddItem(ref x, big, h, delegate(Graphics g, ToolBar.Item it)
            {
                Theme.Fill(g, it.Bounds, it.Bounds.Height / 2, it.Down ? Theme.Selected : (it.Hover ? Color.FromArgb(62, 62, 66) : Theme.Hover));
                Theme.Glyph(g, "\uE711", bigIconFont, Theme.Text, it.Bounds);
            }, delegate { Finish(DialogResult.Cancel); }, Localizer.Localize("tip.cancel"));
            cancelBtn.Bounds = new RectangleF(cancelBtn.Bounds.X, (h - big) / 2, big, big);
            x += 4 * ui;

            AddItem(ref x, side, h, delegate(Graphics g, ToolBar.Item it)
            {
                // The undo glyph is dimmed when Undo would do nothing: there are no items and no
                // text edit to cancel.
                bool enabled = items.Count > 0 || input != null;
                PaintBg(g, it, false);
                Theme.Glyph(g, "\uE7A7", iconFont, enabled ? Theme.Text : Color.FromArgb(80, 80, 86), it.Bounds);
            }, Undo, Localizer.Localize("tip.undo"));

            AddSeparator(ref x);
            AddTool(ref x, h, Tool.Marker, Localizer.Localize("tip.marker"));
            AddTool(ref x, h, Tool.Text, Localizer.Localize("tip.text"));
            AddTool(ref x, h, Tool.Arrow, Localizer.Localize("tip.arrow"));
            AddTool(ref x, h, Tool.Rect, Localizer.Localize("tip.rect"));
            AddTool(ref x, h, Tool.Blur, Localizer.Localize("tip.blur"));
            AddTool(ref x, h, Tool.Number, Localizer.Localize("tip.number"));
            AddTool(ref x, h, Tool.Spot, Localizer.Localize("tip.spot"));
            AddSeparator(ref x);
            AddTool(ref x, h, Tool.Beauty, Localizer.Localize("tip.beauty"));
            AddTool(ref x, h, Tool.Translate, Localizer.Localize("tip.translate"));
            AddSeparator(ref x);

            // Every item added from here on belongs to the tool-specific option row.
            optionsStart = bar.Items.Count;
            optionsX = x;
        }

        /// <summary>
        /// t is captured per call, so each button draws and selects its own tool. Beauty gets
        /// bright text and an accent dot whenever the frame is on, even while another tool is
        /// active.
        /// </summary>
        void AddTool(ref float x, int h, Tool t, string tip)
        {
            AddItem(ref x, 38 * ui, h, delegate(Graphics g, ToolBar.Item it)
            {
                bool active = tool == t;
                PaintBg(g, it, active);
                Color c = active ? Theme.Text : Theme.TextDim;
                if (t == Tool.Beauty && beauty && !active) c = Theme.Text;
                PaintToolIcon(g, it.Bounds, t, c);
                if (t == Tool.Beauty && beauty)
                {
                    float d = 2.5f * ui;
                    using (SolidBrush dot = new SolidBrush(Theme.Accent))
                        g.FillEllipse(dot, it.Bounds.Right - 8 * ui - d, it.Bounds.Y + 6 * ui - d, d * 2, d * 2);
                }
            }, delegate { SetTool(t); }, tip);
        }

        // 细线条图标（近 Fluent System style）
        void PaintToolIcon(Graphics g, RectangleF r, Tool t, Color c)
        {
            // Icons are drawn in screen pixels around the item center, scaled by ui.
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            float u = ui;
            switch (t)
            {
                case Tool.Marker: Theme.Glyph(g, "\uE7E6", iconFont, c, r); break;
                case Tool.Text: Theme.Glyph(g, "\uE8D2", iconFont, c, r); break;
                case Tool.Beauty: Theme.Glyph(g, "\uE790", iconFont, c, r); break;
                case Tool.Translate: Theme.Glyph(g, "\uE774", iconFont, c, r); break;
                // Reuses ArrowShape.Paint for the arrow icon, so the icon has the same head
                // proportions as real arrows.
                case Tool.Arrow: ArrowShape.Paint(g, new PointF(cx - 6.5f * u, cy + 6.5f * u), new PointF(cx + 7f * u, cy - 7f * u), 1.8f * u, c); break;
                case Tool.Rect:
                    using (Pen p = new Pen(c, 1.6f * u))
                    using (GraphicsPath path = Theme.Round(new RectangleF(cx - 8 * u, cy - 6 * u, 16 * u, 12 * u), 2.5f * u)) g.DrawPath(p, path);
                    break;
                case Tool.Spot:
                    // The outer box is drawn at 35% of c's alpha and the inner box solid, which
                    // suggests a bright spot in a dimmed area.
                    Theme.Fill(g, new RectangleF(cx - 9 * u, cy - 7 * u, 18 * u, 14 * u), 3 * u, Color.FromArgb(c.A * 35 / 100, c));
                    Theme.Fill(g, new RectangleF(cx - 4.5f * u, cy - 3 * u, 9 * u, 6 * u), 1.8f * u, c);
                    break;
                case Tool.Blur:
                    // A 3×3 grid of cells with varied alpha, each scaled by c's own alpha so a
                    // dimmed color stays dimmed.
                    float cell = 4.2f * u; int[] alpha = { 255, 120, 200, 90, 230, 150, 180, 255, 110 };
                    for (int i = 0; i < 9; i++)
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha[i] * c.A / 255, c)))
                            g.FillRectangle(b, cx - 1.5f * cell + (i % 3) * cell, cy - 1.5f * cell + (i / 3) * cell, cell - 0.6f * u, cell - 0.6f * u);
                    break;
                case Tool.Number:
                    float rr = 8.5f * u;
                    using (Pen p = new Pen(c, 1.6f * u)) g.DrawEllipse(p, cx - rr, cy - rr, rr * 2, rr * 2);
                    // The Number icon draws a "1" inside a circle.
                    using (Font f = new Font("Segoe UI Semibold", 8f)) Theme.Glyph(g, "1", f, c, new RectangleF(cx - rr, cy - rr + 0.5f * u, rr * 2, rr * 2));
                    break;
            }
        }

        /// <summary>
        /// Removes every option item from optionsStart on and lays out the active tool's row from
        /// optionsX. Each option's click updates the field, saves it to Settings and repaints.
        /// </summary>
        void RebuildOptions()
        {
            // Arrow, rectangle and number all share penColor, so changing the color under one tool
            // changes it for the others.
            bar.Items.RemoveRange(optionsStart, bar.Items.Count - optionsStart);
            float x = optionsX;
            int h = bar.Height;

            switch (tool)
            {
                case Tool.Marker:
                    AddDots(ref x, h, MarkerColors, MarkerColorNames, delegate { return markerColor; }, delegate(int v) { markerColor = v; Settings.Set("MarkerColor", v); });
                    // These heights only set the bar shapes drawn on the width buttons;
                    // MarkerWidths holds the stroke widths themselves.
                    AddWidths(ref x, h, new[] { 2.5f, 5f, 8.5f }, delegate { return markerWidth; }, delegate(int v) { markerWidth = v; Settings.Set("MarkerWidth", v); });
                    break;
                case Tool.Text:
                    AddDots(ref x, h, PenColors, PenColorNames, delegate { return textColor; }, delegate(int v) { textColor = v; Settings.Set("TextColor", v); });
                    x += 4 * ui;
                    float[] fs = { 8f, 10.5f, 13f };
                    for (int i = 0; i < 3; i++)
                    {
                        // For-loop variables are shared across iterations in C#, so each closure
                        // needs its own idx. Capturing i would leave every button seeing 3 and
                        // indexing past the tables.
                        int idx = i;
                        Font fl = new Font("Segoe UI Semibold", fs[i]);
                        AddItem(ref x, 30 * ui, h, delegate(Graphics g, ToolBar.Item it)
                        {
                            PaintBg(g, it, textSize == idx);
                            Theme.Glyph(g, "A", fl, textSize == idx ? Theme.Text : Theme.TextDim, it.Bounds);
                        }, delegate { textSize = idx; Settings.Set("TextSize", idx); RefreshAll(); }, Localizer.Localize("tip.textsize") + Sizes3[i]);
                    }
                    break;
                case Tool.Arrow:
                case Tool.Rect:
                    AddDots(ref x, h, PenColors, PenColorNames, delegate { return penColor; }, delegate(int v) { penColor = v; Settings.Set("PenColor", v); });
                    AddWidths(ref x, h, new[] { 2f, 3.5f, 6f }, delegate { return penWidth; }, delegate(int v) { penWidth = v; Settings.Set("PenWidth", v); });
                    break;
                case Tool.Number:
                    AddDots(ref x, h, PenColors, PenColorNames, delegate { return penColor; }, delegate(int v) { penColor = v; Settings.Set("PenColor", v); });
                    x += 4 * ui;
                    for (int i = 0; i < 3; i++)
                    {
                        int idx = i;
                        AddItem(ref x, 30 * ui, h, delegate(Graphics g, ToolBar.Item it)
                        {
                            PaintBg(g, it, numberSize == idx);
                            // Dot radius grows with the number size option to preview small,
                            // medium and large badges.
                            float dr = new float[] { 4f, 5.5f, 7.5f }[idx] * ui;
                            float cx = it.Bounds.X + it.Bounds.Width / 2, cy = it.Bounds.Y + it.Bounds.Height / 2;
                            using (SolidBrush br = new SolidBrush(numberSize == idx ? Theme.Text : Theme.TextDim))
                                g.FillEllipse(br, cx - dr, cy - dr, dr * 2, dr * 2);
                        }, delegate { numberSize = idx; Settings.Set("NumberSize", idx); RefreshAll(); }, Localizer.Localize("tip.size") + Sizes3[i]);
                    }
                    break;
                case Tool.Blur:
                    for (int i = 0; i < 3; i++)
                    {
                        int idx = i;
                        AddItem(ref x, 34 * ui, h, delegate(Graphics g, ToolBar.Item it)
                        {
                            PaintBg(g, it, blurStrength == idx);
                            Color fg = blurStrength == idx ? Theme.Text : Theme.TextDim;
                            // Weak blur shows a fine 4×4 checker and strong blur a coarse 2×2 one,
                            // which mirrors the growing block size.
                            int cells = new[] { 4, 3, 2 }[idx];
                            float box = 14 * ui, cell = box / cells;
                            float sx = it.Bounds.X + (it.Bounds.Width - box) / 2, sy = it.Bounds.Y + (it.Bounds.Height - box) / 2;
                            for (int yy = 0; yy < cells; yy++)
                                for (int xx = 0; xx < cells; xx++)
                                    using (SolidBrush br = new SolidBrush(Color.FromArgb((xx + yy) % 2 == 0 ? 255 : 110, fg)))
                                        g.FillRectangle(br, sx + xx * cell, sy + yy * cell, cell, cell);
                        }, delegate { blurStrength = idx; Settings.Set("BlurStrength", idx); RefreshAll(); }, Localizer.Localize("tip.blurlevel") + Blur3[i]);
                    }
                    break;
                case Tool.Spot:
                    for (int i = 0; i < 3; i++)
                    {
                        int idx = i;
                        AddItem(ref x, 34 * ui, h, delegate(Graphics g, ToolBar.Item it)
                        {
                            PaintBg(g, it, spotStrength == idx);
                            Color fg = spotStrength == idx ? Theme.Text : Theme.TextDim;
                            RectangleF box = new RectangleF(it.Bounds.X + (it.Bounds.Width - 18 * ui) / 2, it.Bounds.Y + (it.Bounds.Height - 14 * ui) / 2, 18 * ui, 14 * ui);
                            // Outer alpha 50, 100 and 170 previews the growing dim strength; the
                            // inner box in window color is the lit hole.
                            Theme.Fill(g, box, 3 * ui, Color.FromArgb(new[] { 50, 100, 170 }[idx] * fg.A / 255, fg));
                            Theme.Fill(g, new RectangleF(box.X + 5 * ui, box.Y + 4 * ui, 8 * ui, 6 * ui), 1.5f * ui, Theme.Window);
                        }, delegate { spotStrength = idx; Settings.Set("SpotStrength", idx); RefreshAll(); }, Localizer.Localize("tip.dim") + Spot3[i]);
                    }
                    break;
                case Tool.Beauty:
                    float nh = 40 * ui;
                    AddItem(ref x, nh, h, delegate(Graphics g, ToolBar.Item it)
                    {
                        // The "none" pill is highlighted when beauty is off; choosing it keeps the
                        // stored preset for the next time the frame is turned on.
                        PaintBg(g, it, !beauty);
                        using (Font f = Theme.Ui(9f)) Theme.Glyph(g, Localizer.Localize("beauty.none"), f, !beauty ? Theme.Text : Theme.TextDim, it.Bounds);
                    }, delegate { SetBeauty(false, beautyPreset); }, Localizer.Localize("beauty.none.tip"));
                    x += 4 * ui;
                    for (int i = 0; i < Gradients.Length; i++)
                    {
                        int idx = i;
                        AddItem(ref x, 26 * ui, h, delegate(Graphics g, ToolBar.Item it)
                        {
                            // Swatches grow slightly on hover, and the selected preset gets a ring
                            // only while beauty is on.
                            float cx = it.Bounds.X + it.Bounds.Width / 2, cy = it.Bounds.Y + it.Bounds.Height / 2, d = (it.Hover ? 7.5f : 7f) * ui;
                            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(cx - d - 1, cy - d - 1, d * 2 + 2, d * 2 + 2), Gradients[idx][0], Gradients[idx][1], 135f))
                                g.FillEllipse(b, cx - d, cy - d, d * 2, d * 2);
                            if (beauty && beautyPreset == idx)
                            {
                                float rr = d + 3.5f * ui;
                                using (Pen p = new Pen(Theme.Text, 1.6f * ui)) g.DrawEllipse(p, cx - rr, cy - rr, rr * 2, rr * 2);
                            }
                        }, delegate { SetBeauty(true, idx); }, GradientNames[i]);
                    }
                    break;
                case Tool.Translate:
                    // One pill per language, starting with the current UI language as the
                    // highlighted primary pill. With 3 codes and CurrentIndex 1, the order is 1,
                    // 2, 0.
                    for (int k = 0; k < Localizer.Codes.Length; k++)
                    {
                        int ti = (Localizer.CurrentIndex + k) % Localizer.Codes.Length;
                        // The code is copied into a local each iteration, so every pill's closure
                        // translates into its own language.
                        string code = Localizer.Codes[ti];
                        AddPill(ref x, h, Localizer.ShortNames[ti], delegate { StartTranslate(code); }, Localizer.Localize("tr.to") + Localizer.NativeNames[ti], k == 0);
                    }
                    break;
            }
            bar.Invalidate();
        }

        void AddPill(ref float x, int h, string text, Action click, string tip, bool primary)
        {
            // Pill width is the text width plus 18 ui, at least 40 ui.
            Font f = Localizer.HasCjk(text) ? new Font("Microsoft YaHei UI", 9f, FontStyle.Bold) : Theme.UiBold(9f);
            float w = Math.Max(40 * ui, TextRenderer.MeasureText(text, f).Width + 18 * ui);
            ToolBar.Item it = AddItem(ref x, w, h, delegate(Graphics g, ToolBar.Item item)
            {
                // While translating, every pill is drawn greyed. A click still reaches
                // StartTranslate, which returns at once.
                Color bg = translating ? Theme.Hover : (primary ? (item.Down ? Color.FromArgb(0, 110, 220) : (item.Hover ? Theme.AccentHover : Theme.Accent)) : (item.Down ? Theme.Selected : (item.Hover ? Color.FromArgb(62, 62, 66) : Theme.Hover)));
                Theme.Fill(g, item.Bounds, item.Bounds.Height / 2, bg);
                Theme.Glyph(g, text, f, translating ? Theme.TextDim : (primary ? Color.White : Theme.Text), item.Bounds);
            }, click, tip);
            float itemH = 30 * ui;
            // Pills are 30 ui tall, re-centered vertically, with an extra 2-ui gap after each one.
            it.Bounds = new RectangleF(it.Bounds.X, (h - itemH) / 2, it.Bounds.Width, itemH);
            x += 2 * ui;
        }

        /// <summary>
        /// Each dot's selection state is read through get, so one routine serves marker, text and
        /// pen colors.
        /// </summary>
        void AddDots(ref float x, int h, Color[] colors, string[] names, Func<int> get, Action<int> set)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                int idx = i;
                AddItem(ref x, 26 * ui, h, delegate(Graphics g, ToolBar.Item it) { PaintDot(g, it, colors[idx], get() == idx); }, delegate { set(idx); RefreshAll(); }, names[i]);
            }
        }

        /// <summary>
        /// Assumes heights has three entries, one per width option.
        /// </summary>
        void AddWidths(ref float x, int h, float[] heights, Func<int> get, Action<int> set)
        {
            x += 4 * ui;
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                AddItem(ref x, 30 * ui, h, delegate(Graphics g, ToolBar.Item it)
                {
                    bool sel = get() == idx;
                    PaintBg(g, it, sel);
                    float bh = heights[idx] * ui, bw = 14 * ui;
                    RectangleF r = new RectangleF(it.Bounds.X + (it.Bounds.Width - bw) / 2, it.Bounds.Y + (it.Bounds.Height - bh) / 2, bw, bh);
                    Theme.Fill(g, r, bh / 2, sel ? Theme.Text : Theme.TextDim);
                }, delegate { set(idx); RefreshAll(); }, Localizer.Localize("tip.width") + Widths3[i]);
            }
        }

        void PaintDot(Graphics g, ToolBar.Item it, Color c, bool selected)
        {
            float cx = it.Bounds.X + it.Bounds.Width / 2, cy = it.Bounds.Y + it.Bounds.Height / 2;
            // Hover grows a dot from 7 to 7.5 ui; the selected dot also gets a ring 3.5 ui outside
            // it.
            float r = (it.Hover ? 7.5f : 7f) * ui;
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, cx - r, cy - r, r * 2, r * 2);
            using (Pen p = new Pen(Color.FromArgb(60, 255, 255, 255), 1f)) g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
            if (selected)
            {
                float rr = r + 3.5f * ui;
                using (Pen p = new Pen(Theme.Text, 1.6f * ui)) g.DrawEllipse(p, cx - rr, cy - rr, rr * 2, rr * 2);
            }
        }

        /// <summary>
        /// Focus goes back to the hidden TextBox, so clicking a color or size while typing doesn't
        /// end the edit. PaintEditing reads textColor and textSize live, so the preview restyles at
        /// once.
        /// </summary>
        void RefreshAll() { bar.Invalidate(); canvas.Invalidate(); if (input != null) input.Focus(); }

        // ---------- 状态 ----------
        void SetTool(Tool t)
        {
            // Leaving the Text tool commits the text being edited; choosing Text again keeps it
            // open.
            if (t != Tool.Text) CommitText();
            tool = t;
            // Cursor matches the tool: I-beam for text, arrow for tools that don't draw, hand for
            // numbers, crosshair for drag tools.
            canvas.Cursor = t == Tool.Text ? Cursors.IBeam : (t == Tool.Beauty || t == Tool.Translate ? Cursors.Default : (t == Tool.Number ? Cursors.Hand : Cursors.Cross));
            RebuildOptions();
            canvas.Invalidate();
        }

        void SetBeauty(bool on, int preset)
        {
            // The preset is stored even when turning beauty off, so the swatch choice survives.
            beauty = on; beautyPreset = preset;
            Settings.Set("Beauty", on ? 1 : 0); Settings.Set("BeautyPreset", preset);
            // The display scale depends on the padding, so it is recomputed before repainting.
            UpdateScale();
            bar.Invalidate();
            canvas.Invalidate();
        }

        void ShowStatus(string text, bool autoHide)
        {
            // Any pending auto-hide is stopped first, so a new persistent message can't be cleared
            // by an older timer.
            status = text;
            statusTimer.Stop();
            if (autoHide) statusTimer.Start();
            canvas.Invalidate();
        }

        // 在后台线程翻译当前图片中的文字，完成后把浮层加入标注
        void StartTranslate(string tl)
        {
            // Only one translation runs at a time; the flag is cleared on the UI thread when the
            // result comes back.
            if (translating) return;
            translating = true;
            ShowStatus(Localizer.Localize("tr.busy"), false);
            bar.Invalidate();
            // The worker gets its own copy of the screenshot and disposes it in finally, so it
            // never shares the Bitmap the UI thread keeps painting.
            Bitmap copy = new Bitmap(image);
            // The work runs on a background thread, which doesn't keep the process alive if the
            // editor closes mid-translation.
            new Thread(delegate()
            {
                TranslationLayer layer = null; string error = null;
                try { layer = BuildTranslation(copy, tl); }
                catch (System.Net.WebException) { error = Localizer.Localize("tr.noconn"); }
                catch (Exception e) { error = Localizer.Localize("tr.fail") + e.Message; }
                finally { copy.Dispose(); }
                // BeginInvoke throws InvalidOperationException once the window handle is gone;
                // that case is swallowed and the result dropped.
                try {
                    BeginInvoke((Action)delegate()
                    {
                        translating = false;
                        // Results are an error message, a "nothing found" message, or a new layer
                        // appended to items. The layer then takes part in undo and export like any
                        // other annotation.
                        if (error != null) ShowStatus(error, true);
                        else if (layer == null || layer.Pieces.Count == 0) ShowStatus(Localizer.Localize("tr.none"), true);
                        else { items.Add(layer); ShowStatus(Localizer.LocalizeFormat("tr.done", layer.Pieces.Count), true); }
                        bar.Invalidate();
                    });
                } catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        // 找出图中含字母的行 → 批量翻译 → 逐行采样底色 / 字色 → 生成浮层
        static TranslationLayer BuildTranslation(Bitmap img, string tl)
        {
            // Any line with at least one letter counts, and char.IsLetter includes CJK characters.
            // Lines of only digits and symbols are left alone.
            List<Ocr.Line> all = Ocr.Recognize(img), targets = new List<Ocr.Line>();
            foreach (Ocr.Line l in all)
            {
                bool foreign = false;
                foreach (char ch in l.Text) if (char.IsLetter(ch)) { foreign = true; break; }
                if (foreign) targets.Add(l);
            }
            TranslationLayer layer = new TranslationLayer();
            if (targets.Count == 0) return layer;
            List<string> src = new List<string>();
            foreach (Ocr.Line l in targets) src.Add(l.Text);
            // Lines are sent in one batch, and the answers are matched to targets by position.
            List<string> outs = GoogleTranslate.Translate(src, tl);
            using (Bitmap work = new Bitmap(1, 1))
            using (Graphics wg = Graphics.FromImage(work))
            {
                wg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // The loop stops at the shorter list, so a short reply leaves the remaining lines
                // untranslated instead of throwing.
                for (int i = 0; i < targets.Count && i < outs.Count; i++)
                {
                    // A line is skipped if its translation is empty or only differs in case and
                    // punctuation. "OK!" and "ok" both normalize to "ok", so nothing would change.
                    if (string.IsNullOrEmpty(outs[i]) || Norm(outs[i]) == Norm(targets[i].Text)) continue;
                    // The box is widened by 3 px and heightened by 2 px on each side to cover
                    // anti-aliased glyph edges, then clipped to the image.
                    RectangleF box = targets[i].Rect; box.Inflate(3, 2);
                    box.Intersect(new RectangleF(0, 0, img.Width, img.Height));
                    Color bg, fg;
                    SampleColors(img, Rectangle.Round(box), out bg, out fg);
                    // The font size starts at 95% of the recognized line height, at least 8 px.
                    float size = Math.Max(8, targets[i].Rect.Height * 0.95f);
                    using (Font f = new Font(Localizer.HasCjk(outs[i]) ? "Microsoft YaHei" : "Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        float tw = wg.MeasureString(outs[i], f, PointF.Empty, StringFormat.GenericTypographic).Width;
                        // The piece may grow to whichever is larger, 125% of the box width or the
                        // width plus three heights, but not past 2 px from the image's right edge.
                        // A 100×20 box at x = 10 in a 400-wide image allows 160.
                        float maxW = Math.Min(Math.Max(box.Width * 1.25f, box.Width + box.Height * 3f), img.Width - box.X - 2);
                        // Text that doesn't fit is shrunk proportionally, to no less than 7 px.
                        // With 200 px of text and room for 156, the size is multiplied by 0.78.
                        if (tw > maxW - 4f) { size = Math.Max(7f, size * (maxW - 4f) / tw); tw = maxW - 4f; }
                        // The piece is at least as wide as the original box, so the source words
                        // stay fully covered.
                        RectangleF piece = new RectangleF(box.X, box.Y, Math.Max(box.Width, tw + 6f), box.Height);
                        layer.Pieces.Add(new TranslationLayer.Piece { Rect = piece, Text = outs[i], Bg = bg, Fg = fg, Size = size });
                    }
                }
            }
            return layer;
        }

        static string Norm(string t)
        {
            // Keeps only lowercase letters and digits; "Hello, World" becomes "helloworld".
            StringBuilder sb = new StringBuilder(); string s = t.ToLowerInvariant();
            foreach (char ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        // 底色 = 文字框四周像素的中位色；字色 = 框内与底色反差最大的像素
        static void SampleColors(Bitmap img, Rectangle r, out Color bg, out Color fg)
        {
            // One list per channel. Each is sorted on its own, so the median background can mix
            // channels from different pixels.
            List<int> rs = new List<int>(), gs = new List<int>(), bs = new List<int>();
            Action<int, int> take = delegate(int x, int y)
            {
                if (x < 0 || y < 0 || x >= img.Width || y >= img.Height) return;
                Color c = img.GetPixel(x, y); rs.Add(c.R); gs.Add(c.G); bs.Add(c.B);
            };
            // Top and bottom edges are sampled every width/60 pixels, at least every pixel; the
            // left and right edges every second row.
            int step = Math.Max(1, r.Width / 60);
            for (int x = r.Left; x < r.Right; x += step) { take(x, r.Top); take(x, r.Bottom - 1); }
            for (int y = r.Top; y < r.Bottom; y += 2) { take(r.Left, y); take(r.Right - 1, y); }
            // If the rectangle lies wholly outside the image, no samples exist and the colors fall
            // back to white background and black text.
            if (rs.Count == 0) { bg = Color.White; fg = Color.Black; return; }
            rs.Sort(); gs.Sort(); bs.Sort();
            bg = Color.FromArgb(rs[rs.Count / 2], gs[gs.Count / 2], bs[bs.Count / 2]);
            int best = -1; fg = bg.GetBrightness() > 0.5f ? Color.Black : Color.White;
            // The interior is scanned on a grid of about 80 columns by 12 rows, inset 2 px from
            // the border that was sampled for the background.
            int xs = Math.Max(1, r.Width / 80), ys = Math.Max(1, r.Height / 12);
            for (int y = r.Top + 2; y < r.Bottom - 2; y += ys)
                for (int x = r.Left + 2; x < r.Right - 2; x += xs)
                {
                    if (x >= img.Width || y >= img.Height) continue;
                    // The distance is the summed absolute RGB difference: a background of
                    // (250,250,250) against a pixel of (30,30,30) gives 660.
                    Color c = img.GetPixel(x, y); int d = Math.Abs(c.R - bg.R) + Math.Abs(c.G - bg.G) + Math.Abs(c.B - bg.B);
                    if (d > best) { best = d; fg = c; }
                }
            // If no interior pixel differs by at least 90, the text color falls back to black on
            // light backgrounds and white on dark ones.
            if (best < 90) fg = bg.GetBrightness() > 0.5f ? Color.Black : Color.White;
        }

        void Undo()
        {
            // While text is being edited, Undo only cancels that edit and leaves items alone.
            if (input != null) { CancelText(); return; }
            if (items.Count == 0) return;
            // The removed pixelation's bitmap is freed; Dispose frees only the ones still listed.
            BlurShape b = items[items.Count - 1] as BlurShape;
            items.RemoveAt(items.Count - 1);
            if (b != null) b.Cache.Dispose();
            bar.Invalidate();
            canvas.Invalidate();
        }

        void Finish(DialogResult r)
        {
            // OK commits pending text first so it appears in Render; Cancel drops it.
            if (r == DialogResult.OK) CommitText();
            DialogResult = r;
            Close();
        }

        int NextNumber()
        {
            // Counts existing badges, so with two placed the next is 3. Undoing the last badge
            // lets its number be reused.
            int n = 0;
            foreach (Annotation a in items) if (a is NumberMark) n++;
            return n + 1;
        }

        PointF Offset
        {
            get
            {
                // The image is centered in the canvas, floored to whole pixels to keep 1:1 drawing
                // crisp, and never offset negatively.
                float w = image.Width * scale, h = image.Height * scale;
                return new PointF((float)Math.Floor(Math.Max(0, (canvas.ClientSize.Width - w) / 2)), (float)Math.Floor(Math.Max(0, (canvas.ClientSize.Height - h) / 2)));
            }
        }

        /// <summary>
        /// The inverse of the paint transform. With offset (40,30) and scale 0.5, screen point
        /// (140,80) maps to image point (200,100).
        /// </summary>
        PointF ToImage(Point p) { PointF o = Offset; return new PointF((p.X - o.X) / scale, (p.Y - o.Y) / scale); }

        static RectangleF RectOf(PointF a, PointF b)
        {
            // Normalizes a drag in any direction into a rectangle with positive width and height.
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        RectangleF EditBounds()
        {
            // Uses the same font and wrapping as PaintEditing, so hit tests match what is drawn;
            // an empty box still counts as one line high.
            using (Font f = TextLayout.MakeFont(TextSizes[textSize], input.Text))
            {
                int n = TextLayout.Wrap(input.Text, f, editWidth).Count;
                return new RectangleF(editAt.X, editAt.Y, editWidth, Math.Max(1, n) * TextLayout.LineHeight(TextSizes[textSize]));
            }
        }

        // ---------- 图像区鼠标 ----------
        void OnCanvasDown(object sender, MouseEventArgs e)
        {
            // Only the left button draws, so right clicks leave annotations and the text edit
            // untouched.
            if (e.Button != MouseButtons.Left) return;
            PointF p = ToImage(e.Location);

            if (input != null)
            {
                // The hit area is grown by 6 screen pixels converted to image units, so clicks
                // just outside the frame still land in the text.
                RectangleF eb = EditBounds(); eb.Inflate(6 / scale, 6 / scale);
                if (eb.Contains(p))
                {
                    // A click inside the edited text moves the caret to the clicked character; a
                    // click elsewhere commits. Either way, the click starts nothing new.
                    int idx = TextLayout.HitTest(input.Text, editWidth, TextSizes[textSize], new PointF(p.X - editAt.X, p.Y - editAt.Y));
                    input.Select(idx, 0);
                    input.Focus();
                    Activity();
                }
                else CommitText();
                return;
            }

            switch (tool)
            {
                case Tool.Marker:
                    // The marker stroke goes into items right away, so it is painted and undoable
                    // while it is still being drawn.
                    currentStroke = new Stroke { Color = MarkerColors[markerColor], Width = MarkerWidths[markerWidth] };
                    currentStroke.Points.Add(p);
                    currentStroke.Points.Add(p);
                    items.Add(currentStroke);
                    break;
                case Tool.Number:
                    // A number badge is placed on press, with no drag.
                    items.Add(new NumberMark { Center = p, N = NextNumber(), Color = PenColors[penColor], Radius = NumberRadii[numberSize] });
                    break;
                case Tool.Beauty:
                case Tool.Translate:
                    return;
                default:
                    // Text, arrow, rect, blur and spot all work by dragging and are resolved in
                    // OnCanvasUp.
                    dragging = true; dragA = dragB = p;
                    break;
            }
            // Capture keeps move and up events coming if the pointer leaves the canvas mid-drag.
            canvas.Capture = true;
            bar.Invalidate();
            canvas.Invalidate();
        }

        void OnCanvasMove(object sender, MouseEventArgs e)
        {
            // Marker points are stored unclipped; the image clip set in OnCanvasPaint hides
            // anything outside the image.
            if (currentStroke != null) { currentStroke.Points.Add(ToImage(e.Location)); canvas.Invalidate(); return; }
            if (!dragging) return;
            dragB = ToImage(e.Location);
            // Shift is checked on every move, so pressing or releasing it mid-drag changes the
            // shape at once.
            if ((ModifierKeys & Keys.Shift) != 0) dragB = Constrain(dragA, dragB);
            canvas.Invalidate();
        }

        PointF Constrain(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            if (tool == Tool.Arrow)
            {
                // The angle snaps to the nearest multiple of 45° while the length is kept. For dx
                // = 10, dy = 3 the angle 0.29 rad rounds to 0, giving a horizontal arrow 10.44
                // long.
                double ang = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * Math.PI / 4;
                double len = Math.Sqrt(dx * dx + dy * dy);
                return new PointF(a.X + (float)(Math.Cos(ang) * len), a.Y + (float)(Math.Sin(ang) * len));
            }
            if (tool == Tool.Rect || tool == Tool.Blur || tool == Tool.Spot)
            {
                // Rect, blur and spot become squares with the larger side, extending in the drag's
                // direction on each axis.
                float s = Math.Max(Math.Abs(dx), Math.Abs(dy));
                return new PointF(a.X + Math.Sign(dx) * s, a.Y + Math.Sign(dy) * s);
            }
            // Other tools keep the pointer position unchanged.
            return b;
        }

        void OnCanvasUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            canvas.Capture = false;
            // Ending the stroke here is enough, since the stroke is already in items.
            currentStroke = null;
            if (!dragging) return;
            dragging = false;
            RectangleF r = RectOf(dragA, dragB);
            // The thresholds below are measured in screen pixels, so the same small accidental
            // drag is ignored at any zoom.
            float sw = r.Width * scale, sh = r.Height * scale;

            switch (tool)
            {
                case Tool.Text:
                    float tx = Math.Max(0, r.X), ty = Math.Max(0, r.Y), tw = r.Width;
                    float minW = TextSizes[textSize];
                    // A click or a drag under 15 screen px wide gives a default width of 10 × font
                    // size or 140 screen px, whichever is wider. The drag height is ignored.
                    if (sw < 15) tw = Math.Max(minW * 10, 140 / scale);
                    // The box is clipped at the right edge of the image, but stays at least 3 ×
                    // font size wide. At x = 900 in a 1000-wide image with size 24, the width
                    // becomes 100.
                    if (tx + tw > image.Width) tw = Math.Max(minW * 3, image.Width - tx);
                    StartText(new PointF(tx, ty), tw);
                    break;
                case Tool.Arrow:
                    // Arrows shorter than 8 screen px are dropped.
                    if (Math.Sqrt(sw * sw + sh * sh) >= 8)
                        items.Add(new ArrowShape { From = dragA, To = dragB, Color = PenColors[penColor], Width = PenWidths[penWidth] });
                    break;
                case Tool.Rect:
                    if (sw >= 4 && sh >= 4)
                        items.Add(new RectShape { Rect = r, Color = PenColors[penColor], Width = PenWidths[penWidth] });
                    break;
                case Tool.Blur:
                    if (sw >= 4 && sh >= 4)
                    {
                        // Rounded to whole pixels because the pixelation works on bitmap pixels;
                        // Create returns null if clipping leaves too little.
                        BlurShape b = BlurShape.Create(image, Rectangle.Round(r), BlurFactors[blurStrength]);
                        if (b != null) items.Add(b);
                    }
                    break;
                case Tool.Spot:
                    if (sw >= 4 && sh >= 4) items.Add(new SpotRect { Rect = r });
                    break;
            }
            bar.Invalidate();
            canvas.Invalidate();
        }

        // ---------- 文字 ----------
        void StartText(PointF at, float width)
        {
            // Keys go to a real TextBox placed far off-screen at (-5000, -5000); the canvas paints
            // its text, selection and caret itself.
            editAt = at;
            editWidth = width;
            input = new TextBox
            {
                Multiline = true, WordWrap = false,
                AcceptsReturn = true, BorderStyle = BorderStyle.None,
                Location = new Point(-5000, -5000), Size = new Size(50, 20)
            };
            // Every text or key change resets the blink, so the caret stays solid while typing.
            input.TextChanged += delegate { Activity(); };
            input.KeyDown += delegate { Activity(); };
            input.KeyUp += delegate { Activity(); };
            canvas.Controls.Add(input);
            input.Focus();
            blink.Start();
            Activity();
            bar.Invalidate();
        }

        void Activity()
        {
            caretOn = true;
            // Restarting the timer gives a full 530 ms of visible caret after each keystroke.
            if (input != null) { blink.Stop(); blink.Start(); }
            canvas.Invalidate();
        }

        void EndText()
        {
            TextBox t = input;
            // input is cleared before the control is removed, and focus then goes back to the
            // form. With input null, ProcessCmdKey goes back to treating letters as tool
            // shortcuts.
            input = null;
            blink.Stop();
            canvas.Controls.Remove(t);
            t.Dispose();
            ActiveControl = null;
            Focus();
            bar.Invalidate();
            canvas.Invalidate();
        }

        void CommitText()
        {
            if (input == null) return;
            // Trailing whitespace is trimmed; text that is empty after trimming adds no
            // annotation. Color and size are taken when committing, not when the edit began.
            string s = input.Text.TrimEnd();
            if (s.Length > 0)
                items.Add(new TextNote { At = editAt, Width = editWidth, Text = s, Color = PenColors[textColor], Size = TextSizes[textSize] });
            EndText();
        }

        void CancelText()
        {
            // Discards the edit without adding anything.
            if (input != null) { EndText(); }
        }

        // ---------- 绘制 ----------
        void DrawAll(Graphics g, RectangleF? extraSpot)
        {
            // All spotlight rectangles, plus the one being dragged, are merged into a single dim
            // layer.
            List<RectangleF> spots = new List<RectangleF>();
            foreach (Annotation a in items)
            {
                SpotRect s = a as SpotRect;
                if (s != null) spots.Add(s.Rect);
            }
            if (extraSpot.HasValue) spots.Add(extraSpot.Value);

            bool drawn = false;
            foreach (Annotation a in items)
            {
                if (a is SpotRect)
                {
                    // The dim layer is drawn where the first SpotRect sits in list order.
                    // Annotations before it get dimmed with the image; those after it stay bright.
                    if (!drawn) { DrawSpots(g, spots); drawn = true; }
                    continue;
                }
                a.Draw(g);
            }
            // If no SpotRect is in items, only a preview rectangle can remain, and it is drawn on
            // top of everything.
            if (!drawn && spots.Count > 0) DrawSpots(g, spots);
        }

        // 圆角聚光灯：外部压黑、聚光框内保持原图
        void DrawSpots(Graphics g, List<RectangleF> spots)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The corner radius is 1.2% of the image's shorter side, at least 4 px.
            float rr = Math.Max(4f, Math.Min(image.Width, image.Height) * 0.012f);
            // The dim region covers the image plus 1 px on every side, with each spot cut out.
            // Overlapping spots merge into one lit hole.
            using (Region outside = new Region(new RectangleF(-1, -1, image.Width + 2, image.Height + 2)))
            {
                foreach (RectangleF r in spots)
                    using (GraphicsPath path = Theme.Round(r, rr))
                        outside.Exclude(path);
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(SpotAlphas[spotStrength], 0, 0, 0)))
                    g.FillRegion(dim, outside);
            }
            // A faint white outline marks each lit area after the dimming.
            using (Pen edge = new Pen(Color.FromArgb(70, 255, 255, 255), 1.5f))
                foreach (RectangleF r in spots)
                    using (GraphicsPath path = Theme.Round(r, rr))
                        g.DrawPath(edge, path);
        }

        /// <summary>
        /// Chrome (shadow and frame) is drawn in screen coordinates. The state is then saved, the
        /// transform moved to image coordinates for the image, annotations, drag preview and text
        /// editor, and restored before the border and status pill.
        /// </summary>
        void OnCanvasPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Canvas);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            PointF o = Offset;
            RectangleF imgRect = new RectangleF(o.X, o.Y, image.Width * scale, image.Height * scale);
            float rr = 0;

            if (beauty)
            {
                // The preview frame uses BeautyPad and BeautyRadius times the display scale,
                // matching what Beautify will produce.
                float pad = BeautyPad * scale; rr = BeautyRadius * scale;
                RectangleF field = RectangleF.Inflate(imgRect, pad, pad);
                SoftShadow(g, field, 6 * ui, 1f, 8 * ui);
                FillGradient(g, field, Gradients[beautyPreset]);
                SoftShadow(g, imgRect, rr, 1f, pad * 0.45f);
            }
            else
            {
                // Without beauty, eight faint layers make a small shadow just below the image.
                for (int i = 1; i <= 8; i++)
                {
                    RectangleF sr = imgRect; sr.Inflate(i * ui, i * ui); sr.Offset(0, 3 * ui);
                    Theme.Fill(g, sr, (4 + i) * ui, Color.FromArgb(12, 0, 0, 0));
                }
            }

            GraphicsState state = g.Save();
            // The rounded clip is set in screen coordinates before the transform. The rectangular
            // image clip set after the transform is intersected with it.
            if (beauty)
                using (GraphicsPath clip = Theme.Round(imgRect, rr))
                    g.SetClip(clip);
            g.TranslateTransform(o.X, o.Y);
            g.ScaleTransform(scale, scale);
            g.SetClip(new RectangleF(0, 0, image.Width, image.Height), CombineMode.Intersect);

            // Reduced images use bicubic filtering. At exactly 1:1 nearest neighbor keeps pixels
            // crisp, since scale never exceeds 1.
            g.InterpolationMode = scale < 1f ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(image, 0, 0, image.Width, image.Height);
            g.PixelOffsetMode = PixelOffsetMode.Default;

            RectangleF? extra = null;
            // A spot being dragged is fed into DrawAll, so the preview shows the real dimming.
            if (dragging && tool == Tool.Spot) extra = RectOf(dragA, dragB);
            DrawAll(g, extra);

            if (dragging)
            {
                RectangleF r = RectOf(dragA, dragB);
                switch (tool)
                {
                    case Tool.Arrow:
                        new ArrowShape { From = dragA, To = dragB, Color = PenColors[penColor], Width = PenWidths[penWidth] }.Draw(g); break;
                    case Tool.Rect:
                        new RectShape { Rect = r, Color = PenColors[penColor], Width = PenWidths[penWidth] }.Draw(g); break;
                    case Tool.Blur:
                        // Blur is only previewed as a translucent box; the pixelation is computed
                        // on release.
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) g.FillRectangle(fill, r);
                        DrawEditFrame(g, r, 1f / scale); break;
                    case Tool.Text:
                        DrawEditFrame(g, r, 1f / scale); break;
                }
            }

            if (input != null) PaintEditing(g);

            g.Restore(state);

            // A 1-px border separates the plain image from the canvas background.
            if (!beauty)
                using (Pen b = new Pen(Color.FromArgb(40, 255, 255, 255)))
                    g.DrawRectangle(b, imgRect.X - 0.5f, imgRect.Y - 0.5f, imgRect.Width, imgRect.Height);

            if (status != null) DrawStatus(g);
        }

        /// <summary>
        /// The pill is centered horizontally, 14 ui below the canvas top, and sized from the
        /// measured message.
        /// </summary>
        void DrawStatus(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (Font f = Theme.Ui(10f))
            {
                SizeF sz = g.MeasureString(status, f);
                RectangleF pill = new RectangleF(0, 14 * ui, sz.Width + 36 * ui, sz.Height + 16 * ui);
                pill.X = (canvas.ClientSize.Width - pill.Width) / 2;
                Theme.Fill(g, pill, pill.Height / 2, Color.FromArgb(235, Theme.Window));
                using (Pen b = new Pen(Color.FromArgb(45, 255, 255, 255)))
                using (GraphicsPath p = Theme.Round(pill, pill.Height / 2)) g.DrawPath(b, p);
                Theme.Glyph(g, status, f, Theme.Text, pill);
            }
        }

        // 编辑 / 拖拽框：高反差描边在亮暗背景都清晰（黑外框 + 白虚线）
        void DrawEditFrame(Graphics g, RectangleF r, float px)
        {
            // px is one screen pixel in current units. Callers pass 1/scale, so the frame keeps
            // the same on-screen thickness at any zoom.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen dark = new Pen(Color.FromArgb(110, 0, 0, 0), 3f * px))
            using (Pen light = new Pen(Color.FromArgb(230, 255, 255, 255), 1.2f * px) { DashPattern = new float[] { 4, 3 } })
            {
                using (GraphicsPath p = Theme.Round(r, 4 * px)) g.DrawPath(dark, p);
                using (GraphicsPath p = Theme.Round(r, 4 * px)) g.DrawPath(light, p);
            }
        }

        /// <summary>
        /// Draws the text being edited the way it will be committed, then overlays the frame,
        /// selection highlight and caret, all in image coordinates.
        /// </summary>
        void PaintEditing(Graphics g)
        {
            float fsize = TextSizes[textSize];
            float lineH = TextLayout.LineHeight(fsize);
            float px = 1f / scale;
            string text = input.Text;
            using (Font f = TextLayout.MakeFont(fsize, text))
            {
                List<TextLayout.Line> lines = TextLayout.Wrap(text, f, editWidth);
                RectangleF box = new RectangleF(editAt.X, editAt.Y, editWidth, Math.Max(1, lines.Count) * lineH);
                box.Inflate(6 * px, 4 * px);
                DrawEditFrame(g, box, px);

                int s = input.SelectionStart, e = s + input.SelectionLength;
                if (e > s)
                    using (SolidBrush hl = new SolidBrush(Color.FromArgb(110, Theme.Accent)))
                        for (int i = 0; i < lines.Count; i++)
                        {
                            // The selection is clipped to this line's character range. With
                            // selection 5..12 and a line covering 8..20, characters 8..12 of the
                            // line are highlighted.
                            int a = Math.Max(s, lines[i].Start), z = Math.Min(e, lines[i].Start + lines[i].Text.Length);
                            if (a >= z) continue;
                            // x0 and x1 are measured widths of the line's prefixes, so the
                            // highlight follows proportional glyph widths.
                            float x0 = TextLayout.Width(lines[i].Text.Substring(0, a - lines[i].Start), f);
                            float x1 = TextLayout.Width(lines[i].Text.Substring(0, z - lines[i].Start), f);
                            g.FillRectangle(hl, editAt.X + x0, editAt.Y + i * lineH, x1 - x0, lineH);
                        }

                TextLayout.Draw(g, text, editAt, editWidth, PenColors[textColor], fsize);

                // The caret is hidden during a selection and while the blink timer has it off.
                if (caretOn && input.SelectionLength == 0)
                {
                    int ci = input.SelectionStart;
                    // LineOf maps the caret's character index to a wrapped line; the offset is
                    // then clamped to that line's length.
                    int li = TextLayout.LineOf(lines, ci);
                    TextLayout.Line line = lines[li];
                    int o = Math.Max(0, Math.Min(line.Text.Length, ci - line.Start));
                    float cx = editAt.X + TextLayout.Width(line.Text.Substring(0, o), f);
                    float cy = editAt.Y + li * lineH;
                    using (Pen cp = new Pen(Theme.Accent, Math.Max(2f * px, fsize * 0.07f)))
                        g.DrawLine(cp, cx, cy + lineH * 0.12f, cx, cy + lineH * 0.92f);
                }
            }
        }

        // ---------- 输出 ----------
        public Bitmap Render()
        {
            // Renders at full image resolution with no spot preview. The returned bitmap is new
            // and owned by the caller.
            Bitmap bmp = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.DrawImageUnscaled(image, 0, 0);
                DrawAll(g, null);
            }
            if (!beauty) return bmp;
            // In beauty mode the flat result is wrapped by Beautify and then freed, so the output
            // is larger by twice BeautyPad in each direction.
            Bitmap dressed = Beautify(bmp);
            bmp.Dispose();
            return dressed;
        }

        // ---------- 生命周期 ----------
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.DarkTitleBar(Handle); }
        /// <summary>
        /// Forces the editor to the foreground when first shown.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Foreground.Force(this); }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both timers are disposed on close; their handlers are no longer needed after this
            // point.
            blink.Dispose();
            statusTimer.Dispose();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Cached pixelation bitmaps of blur shapes still in items are freed here; Undo frees
            // those it removes.
            if (disposing)
                foreach (Annotation a in items)
                {
                    BlurShape b = a as BlurShape;
                    if (b != null) b.Cache.Dispose();
                }
            base.Dispose(disposing);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While editing, only Ctrl+Enter (commit) and Escape (cancel) are intercepted.
            // Everything else, including plain Enter for a new line and letters, goes to the
            // TextBox.
            if (input != null)
            {
                if (keyData == (Keys.Control | Keys.Enter)) { CommitText(); return true; }
                if (keyData == Keys.Escape) { CancelText(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            // With no edit open, Enter saves, Escape cancels, Ctrl+Z undoes, and single letters
            // switch tools.
            switch (keyData)
            {
                case Keys.Enter: Finish(DialogResult.OK); return true;
                case Keys.Escape: Finish(DialogResult.Cancel); return true;
                case Keys.Control | Keys.Z: Undo(); return true;
                case Keys.M: SetTool(Tool.Marker); return true;
                case Keys.T: SetTool(Tool.Text); return true;
                case Keys.A: SetTool(Tool.Arrow); return true;
                case Keys.R: SetTool(Tool.Rect); return true;
                case Keys.B: SetTool(Tool.Blur); return true;
                case Keys.N: SetTool(Tool.Number); return true;
                case Keys.S: SetTool(Tool.Spot); return true;
                case Keys.F: SetTool(Tool.Beauty); return true;
                case Keys.G: SetTool(Tool.Translate); return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
        }
    }
}
