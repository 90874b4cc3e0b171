/*
 * Exercises EditorForm by picking tools with letter keys and options from the toolbar, and by
 * calling its canvas mouse handlers with image coordinates mapped onto the canvas. The tests check
 * the form's list of annotations by type name, the pixels and size of Render(), undo while typing,
 * how a blur is clipped, and the beauty frame's padding. TextLayout's wrapping and caret
 * hit-testing are checked directly, without a form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScreenShot.Tests
{
    public class EditorTests
    {
        // White, with a fine black-and-white checker at (20..120, 200..280) for the blur to smear.
        private static Bitmap Picture()
        {
            // The checker is made of 2x2 blocks: (20,200) gives 10 + 100 = 110, which is even, so
            // black; (22,200) gives 11 + 100 = 111, which is odd, so it stays white.
            Bitmap b = new Bitmap(400, 300);
            using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.White);
            for (int y = 200; y < 280; y++)
                for (int x = 20; x < 120; x++)
                    if ((x / 2 + y / 2) % 2 == 0) b.SetPixel(x, y, Color.Black);
            return b;
        }

        private sealed class Session : IDisposable
        {
            public readonly EditorForm Form;
            private readonly Control canvas;
            /// <summary>
            /// The Session owns only the form; the image stays the caller's, and each test disposes
            /// it in its own using.
            /// </summary>
            public Session(Bitmap image)
            {
                Settings.Set("Beauty", 0); // remembered from an earlier test
                Form = new EditorForm(image);
                Form.Show();
                canvas = Ui.Get<Control>(Form, "canvas");
            }
            public ToolBar Bar => Ui.Get<ToolBar>(Form, "bar");
            public IList Items => Ui.Get<IList>(Form, "items");

            public void Key(Keys k) { Ui.Key(Form, k); }
            private MouseEventArgs At(float x, float y)
            {
                // Maps an image point to canvas pixels as Offset + point × scale. With offset
                // (10,5) and scale 0.5, the image point (100,40) lands on (60,25).
                PointF o = Ui.Get<PointF>(Form, "Offset");
                float s = Ui.Get<float>(Form, "scale");
                return new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(o.X + x * s), (int)Math.Round(o.Y + y * s), 0);
            }
            public void Drag(float x0, float y0, float x1, float y1)
            {
                // A drag is one down, a move to the midpoint, a move to the end and an up there;
                // with equal ends it acts as a click, which is how the number and text tools are
                // placed.
                Ui.Call(Form, "OnCanvasDown", canvas, At(x0, y0));
                Ui.Call(Form, "OnCanvasMove", canvas, At((x0 + x1) / 2, (y0 + y1) / 2));
                Ui.Call(Form, "OnCanvasMove", canvas, At(x1, y1));
                Ui.Call(Form, "OnCanvasUp", canvas, At(x1, y1));
            }
            /// <summary>Clicks the option button n places after the fixed tools.</summary>
            public void Option(int n) { Bar.Items[Ui.Get<int>(Form, "optionsStart") + n].Click(); }
            public void Dispose() { Form.Close(); Form.Dispose(); }
        }

        /// <summary>
        /// Reddish here means red exceeds both green and blue by more than 40.
        /// </summary>
        private static bool Reddish(Color c) => c.R > c.G + 40 && c.R > c.B + 40;

        // How much a row changes from pixel to pixel: high over the checker, low once pixelated.
        private static int Variation(Bitmap b, int y, int x0, int x1)
        {
            int v = 0;
            // The loop reads x + 1 up to x1, so pixels x0..x1 take part. Over the 2-pixel checker
            // every second step jumps by 255, and a pixelated row barely changes.
            for (int x = x0; x < x1; x++) v += Math.Abs(b.GetPixel(x + 1, y).R - b.GetPixel(x, y).R);
            return v;
        }

        [Fact]
        public void EveryToolDrawnThroughTheFormsHandlersLandsInTheRender()
        {
            Ui.Run(() =>
            {
                using (Bitmap image = Picture())
                using (Session s = new Session(image))
                {
                    // In order: marker, arrow in option 2, rectangle in option 0, blur over the
                    // checker, a number clicked at (350,250), a text at (20,120) committed with
                    // Ctrl+Enter, and a spot. The items list must hold one entry of each type, in
                    // that order.
                    s.Key(Keys.M); s.Drag(20, 20, 120, 20);
                    s.Key(Keys.A); s.Option(2); s.Drag(20, 60, 150, 60);           // blue arrow
                    s.Key(Keys.R); s.Option(0); s.Drag(200, 20, 300, 100);         // red rectangle
                    s.Key(Keys.B); s.Drag(20, 200, 120, 280);
                    s.Key(Keys.N); s.Drag(350, 250, 350, 250);
                    s.Key(Keys.T); s.Drag(20, 120, 20, 120);
                    Ui.Get<TextBox>(s.Form, "input").Text = "Hi";
                    s.Key(Keys.Control | Keys.Enter);
                    s.Key(Keys.S); s.Drag(180, 130, 390, 190);
                    Assert.Equal("Stroke ArrowShape RectShape BlurShape NumberMark TextNote SpotRect", string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<object>(s.Items), o => o.GetType().Name)));
                    Assert.Equal(0, Settings.GetInt("PenColor", -1)); // the last colour picked is remembered

                    using (Bitmap r = s.Form.Render())
                    {
                        Assert.Equal(image.Size, r.Size);
                        Color marker = r.GetPixel(70, 20);
                        // The marker pixel must have red and green within 20 of each other and
                        // blue at least 30 under red.
                        Assert.True(marker.B < marker.R - 30 && Math.Abs(marker.R - marker.G) < 20, "marker " + marker);
                        Color arrow = r.GetPixel(60, 60);
                        Assert.True(arrow.B > arrow.R + 40, "arrow " + arrow);
                        Assert.True(Reddish(r.GetPixel(200, 60)), "rectangle");
                        // The number was placed after option 0 and keeps that reddish colour;
                        // (342,250) lies 8 pixels left of its centre.
                        Assert.True(Reddish(r.GetPixel(342, 250)), "number");
                        bool text = false;
                        for (int y = 120; y < 150; y++) for (int x = 20; x < 60; x++) text |= Reddish(r.GetPixel(x, y));
                        Assert.True(text, "text");
                        // Row 240 crosses the checker; after the blur its variation must fall
                        // below a quarter of the original's.
                        Assert.True(Variation(r, 240, 30, 110) * 4 < Variation(image, 240, 30, 110), "blur");
                        // (250,160) lies inside the spot (180..390, 130..190) and stays pure
                        // white, while (390,250) lies outside it and must be darkened.
                        Assert.Equal(Color.White.ToArgb(), r.GetPixel(250, 160).ToArgb()); // inside the spot
                        Assert.True(r.GetPixel(390, 250).R < 200, "dimmed outside the spot");
                    }

                    s.Key(Keys.F); s.Option(1);                                   // the first gradient
                    using (Bitmap r = s.Form.Render())
                        Assert.Equal(new Size(400 + 2 * 32, 300 + 2 * 32), r.Size);
                    s.Key(Keys.Escape);
                    Assert.Equal(DialogResult.Cancel, s.Form.DialogResult);
                }
            });
        }

        [Fact]
        public void UndoRemovesTheLastAnnotationButOnlyTheTextInProgressWhileTyping()
        {
            Ui.Run(() =>
            {
                using (Bitmap image = Picture())
                using (Session s = new Session(image))
                {
                    s.Key(Keys.R); s.Drag(10, 10, 100, 100);
                    s.Key(Keys.A); s.Drag(10, 150, 100, 150);
                    s.Key(Keys.Control | Keys.Z);
                    // Ctrl+Z removed the arrow, the later of the two items, and left the
                    // rectangle.
                    Assert.Equal("RectShape", s.Items[0].GetType().Name);
                    Assert.Equal(1, s.Items.Count);
                    s.Key(Keys.T); s.Drag(200, 200, 200, 200);
                    Ui.Get<TextBox>(s.Form, "input").Text = "draft";
                    s.Bar.Items[2].Click();                                        // the undo button
                    // Undo while typing only drops the text in progress: the input box is gone and
                    // the rectangle stays.
                    Assert.Null(Ui.Get<TextBox>(s.Form, "input"));
                    Assert.Equal(1, s.Items.Count);
                    // A drag too small for a shape adds nothing.
                    s.Key(Keys.R); s.Drag(10, 10, 12, 12);
                    Assert.Equal(1, s.Items.Count);
                }
            });
        }

        [Fact]
        public void TheBeautyFramePadsByNinePercentOfTheShorterSideWithinItsBounds()
        {
            Ui.Run(() =>
            {
                // Each case gives width, height and the expected padding per side. For 200x150, 9%
                // of 150 is 13.5, which is raised to 32; for 900x500, 9% of 500 is 45 exactly; for
                // 2000x1500, 9% of 1500 is 135, which is held down to 96.
                foreach (var c in new[] { Tuple.Create(200, 150, 32), Tuple.Create(900, 500, 45), Tuple.Create(2000, 1500, 96) })
                    using (Bitmap image = new Bitmap(c.Item1, c.Item2))
                    using (Session s = new Session(image))
                    {
                        s.Key(Keys.F); s.Option(3);
                        using (Bitmap r = s.Form.Render())
                            Assert.Equal(new Size(c.Item1 + 2 * c.Item3, c.Item2 + 2 * c.Item3), r.Size);
                    }
            });
        }

        [Fact]
        public void BlurPixelatesOnlyItsAreaCutToTheImage()
        {
            Ui.Run(() =>
            {
                using (Bitmap image = Picture())
                using (Session s = new Session(image))
                {
                    s.Key(Keys.B); s.Drag(60, 240, 500, 400);                       // runs past the image
                    using (Bitmap r = s.Form.Render())
                    {
                        // Row 260 inside the blurred part of the checker must lose most of its
                        // variation, while (58,262), left of the blur's start at x = 60, and
                        // (100,238), above its start at y = 240, keep their original colours.
                        Assert.True(Variation(r, 260, 62, 118) * 4 < Variation(image, 260, 62, 118), "blur");
                        Assert.Equal(image.GetPixel(58, 262).ToArgb(), r.GetPixel(58, 262).ToArgb());
                        Assert.Equal(image.GetPixel(100, 238).ToArgb(), r.GetPixel(100, 238).ToArgb());
                    }
                    // Cut to the 400-pixel-wide image, this drag from x = 399 is 1 pixel wide, so
                    // no blur is added and the count stays 1.
                    s.Drag(399, 10, 450, 60);                                      // under 2 px once cut
                    Assert.Equal(1, s.Items.Count);
                }
            });
        }

        [Fact]
        public void TextWrapsAtSpacesBreaksLongWordsAndHitTestsTheCaret()
        {
            using (Font f = TextLayout.MakeFont(20, "x"))
            {
                // The width fits "hello world" plus 2 pixels, so the space after it stays on the
                // first line and "again" wraps.
                float w = TextLayout.Width("hello world", f) + 2;
                List<TextLayout.Line> lines = TextLayout.Wrap("hello world again\r\nnext", f, w);
                Assert.Equal(new[] { "hello world ", "again", "next" }, lines.ConvertAll(l => l.Text).ToArray());
                // Starts count every source character: "hello world again" is 17 characters, and
                // "\r\n" adds 2, so "next" starts at 19 even though neither break character is in
                // any line's text.
                Assert.Equal(new[] { 0, 12, 19 }, lines.ConvertAll(l => l.Start).ToArray());
                Assert.Equal(1, TextLayout.LineOf(lines, 14));
                Assert.Equal(2, TextLayout.LineOf(lines, 19));
                List<TextLayout.Line> word = TextLayout.Wrap("abcdefghijklmnopqrstuvwxyz", f, TextLayout.Width("abcdef", f));
                // A word wider than the line is split into pieces, and the pieces joined again
                // give back the word exactly.
                Assert.True(word.Count > 3);
                Assert.Equal("abcdefghijklmnopqrstuvwxyz", string.Concat(word.ConvertAll(l => l.Text)));
                Assert.True(TextLayout.Wrap("中文中文中文", TextLayout.MakeFont(20, "中"), 45).Count > 1);
                // An empty string still yields one line.
                Assert.Equal(1, TextLayout.Wrap("", f, 100).Count);

                float lh = TextLayout.LineHeight(20);
                // Left of the text gives 0; far right on line two or below the last line gives 17,
                // the end of the text.
                Assert.Equal(0, TextLayout.HitTest("hello world again", w, 20, new PointF(-5, 2)));
                Assert.Equal(17, TextLayout.HitTest("hello world again", w, 20, new PointF(500, lh * 1.5f)));
                Assert.Equal(17, TextLayout.HitTest("hello world again", w, 20, new PointF(500, lh * 9)));
                // Far right on line one gives 11, after "world" and before the space that ended
                // the line.
                Assert.Equal(11, TextLayout.HitTest("hello world again", w, 20, new PointF(500, 2)));
                Assert.Equal(3, TextLayout.HitTest("hello", w, 20, new PointF(TextLayout.Width("hel", f) + 1, 2)));
            }
        }
    }
}
