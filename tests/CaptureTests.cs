/*
 * Runs the tray program and its captures end to end. The first test steps a timer through a fixed
 * sequence: Ui.Xdotool gets key strings, the overlay's mouse handlers are called by name, and the
 * saved PNG and the clipboard are checked against a flat orange window. The folder test puts a
 * script named xdg-open first on PATH and reads back the argument it wrote down. The long-capture
 * tests feed a Page of seeded noise to ScrollCapture.Run and compare sampled rows of the stitched
 * result with the page's own bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ScreenShot.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Builds a one-click left-button event at client point (x, y) and passes it, with the
        /// handler's name as a string, to Ui.Call.
        /// </summary>
        private static void Mouse(Form f, string handler, int x, int y)
        {
            Ui.Call(f, handler, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        // Real keys. After Shift+L (a long capture, here of a window that does not scroll), with
        // Shift let go a tick later, the editor still takes a plain Enter.
        [Theory]
        [InlineData("key Return")]
        [InlineData("keydown shift key l")]
        public void CtrlPrtScAreaKeySavesThePngAndCopiesItAndExitEnds(string overlayKey)
        {
            Ui.Run(() =>
            {
                // The orange window covers (50..450, 50..350), so the selection the overlay gets
                // below, (100,100) to (300,250), falls wholly inside it.
                using (Form orange = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 50, 400, 300), BackColor = Color.FromArgb(255, 140, 0) })
                {
                    orange.Show();
                    Ui.Pump(() => false, 500);
                    // The folder's files are listed first so the new PNG can be found by
                    // difference later; Except(before).Single() throws if no file or more than one
                    // file appeared.
                    string[] before = Directory.Exists(Resident.Folder) ? Directory.GetFiles(Resident.Folder) : new string[0];
                    Settings.Set("Beauty", 0);
                    Resident resident = new Resident();
                    // Step is a small state machine: 0 presses Ctrl+PrtSc, 1 waits for a visible
                    // overlay, drags and sends the theory's key, 2 lets Shift go, 3 waits for a
                    // visible editor and presses Enter, 4 waits for a new file and clicks the
                    // tray's exit, 5 is done. Each 200 ms tick moves at most one step, and the
                    // waiting steps simply poll again.
                    int step = 0;
                    using (Timer t = new Timer { Interval = 200 })
                    {
                        t.Tick += delegate
                        {
                            SelectionOverlay overlay = Application.OpenForms.OfType<SelectionOverlay>().FirstOrDefault(f => f.Visible);
                            EditorForm editor = Application.OpenForms.OfType<EditorForm>().FirstOrDefault(f => f.Visible);
                            if (step == 0) { step = 1; Ui.Xdotool("key ctrl+Print"); }
                            else if (step == 1 && overlay != null)
                            {
                                step = 2;
                                Mouse(overlay, "OnMouseDown", 100, 100);
                                Mouse(overlay, "OnMouseMove", 200, 180);
                                Mouse(overlay, "OnMouseMove", 300, 250);
                                Mouse(overlay, "OnMouseUp", 300, 250);
                                Ui.Xdotool(overlayKey);
                            }
                            else if (step == 2) { step = 3; Ui.Xdotool("keyup shift"); }
                            else if (step == 3 && editor != null) { step = 4; Ui.Xdotool("key Return"); }
                            else if (step == 4 && Directory.GetFiles(Resident.Folder).Length > before.Length)
                            {
                                step = 5;
                                // Exit is taken as the menu's last item; its text is checked
                                // against the localized "tray.exit" before the click, so a
                                // reordered menu fails the assert instead of clicking another
                                // item.
                                ToolStripItem exit = Ui.Get<NotifyIcon>(resident, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last();
                                Assert.Equal(Localizer.Localize("tray.exit"), exit.Text);
                                Ui.Call(exit, "OnClick", EventArgs.Empty);                // the menu's own click
                            }
                        };
                        t.Start();
                        Application.Run(resident); // tray.exit ends it
                    }
                    // Run only returns once the resident ends, so a step short of 5 means it ended
                    // before the full sequence ran.
                    Assert.Equal(5, step);
                    string png = Directory.GetFiles(Resident.Folder).Except(before).Single();
                    using (Bitmap saved = new Bitmap(png))
                    {
                        // The drag spans 300 - 100 = 200 by 250 - 100 = 150, and its centre (100,
                        // 75) maps back to (200, 175), well inside the orange window.
                        Assert.Equal(new Size(200, 150), saved.Size);
                        Assert.Equal(Color.FromArgb(255, 140, 0).ToArgb(), saved.GetPixel(100, 75).ToArgb());
                    }
                    Assert.True(Clipboard.ContainsImage());
                }
            });
        }
    
        [Fact]
        public void OpenFolderHandsThePicturesFolderToTheFileManager()
        {
            // The Explorer stand-in hands the folder to xdg-open: here, one that writes it down.
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorlefen-bin")).FullName;
            string seen = Path.Combine(bin, "seen");
            // Deleting any earlier "seen" file keeps a result from a previous run from passing the
            // check below.
            File.Delete(seen);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + seen + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
            // Prepending the folder to PATH puts this script ahead of any real xdg-open.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Ui.Run(() =>
            {
                Resident resident = new Resident();
                try
                {
                    // Item 1 is taken as the folder entry; its text is checked against
                    // "tray.folder" before it is clicked.
                    ToolStripItem folder = Ui.Get<NotifyIcon>(resident, "tray").ContextMenuStrip.Items[1];
                    Assert.Equal(Localizer.Localize("tray.folder"), folder.Text);
                    Ui.Call(folder, "OnClick", EventArgs.Empty);
                    Assert.True(Ui.Pump(() => File.Exists(seen) && File.ReadAllText(seen).Length > 0));
                    // Trim drops the newline that echo writes after the path.
                    Assert.Equal(Resident.Folder, File.ReadAllText(seen).Trim());
                }
                finally { resident.ExitThread(); }
            });
        }

        /// <summary>
        /// A window whose noise content scrolls 100 px a wheel notch, as Windows programs do, under
        /// an optional fixed header.
        /// </summary>
        private sealed class Page : Form
        {
            /// <summary>
            /// Different seeds (1 for content, 2 for header) make every row distinct, so a row
            /// stitched into the wrong place fails SameRow.
            /// </summary>
            public readonly Bitmap Content, Header;
            private readonly int header;
            private int offset;

            private static Bitmap Noise(int w, int h, int seed)
            {
                Random r = new Random(seed);
                Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, b.PixelFormat);
                int[] px = new int[w * h];
                // OR-ing in 0xFF000000 sets alpha to full, so every pixel is opaque whatever Next
                // returns.
                for (int i = 0; i < px.Length; i++) px[i] = r.Next() | unchecked((int)0xFF000000);
                System.Runtime.InteropServices.Marshal.Copy(px, 0, d.Scan0, px.Length);
                b.UnlockBits(d);
                return b;
            }

            /// <summary>
            /// The window is view plus header pixels tall; atEnd starts the scroll at the last
            /// screen, for example 1500 - 480 = 1020.
            /// </summary>
            public Page(int contentHeight, int header, int view = 480, bool atEnd = false)
            {
                this.header = header;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                DoubleBuffered = true;
                Bounds = new Rectangle(100, 20, 340, view + header);
                Content = Noise(340, contentHeight, 1);
                if (header > 0) Header = Noise(340, header, 2);
                if (atEnd) offset = contentHeight - view;
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // One notch down gives Delta -120, so the offset grows by 100. It is clamped
                // between 0 and the content height less the visible area, for example 1500 - 480 =
                // 1020.
                offset = Math.Max(0, Math.Min(Content.Height - (ClientSize.Height - header), offset - e.Delta / 120 * 100));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The content is drawn shifted up by the offset, and the header afterwards over
                // it, so the header stays fixed while rows slide beneath it.
                e.Graphics.DrawImageUnscaled(Content, 0, header - offset);
                if (Header != null) e.Graphics.DrawImageUnscaled(Header, 0, 0);
            }
        }

        // Row y of a matches row y0 of b, on every tenth pixel.
        private static bool SameRow(Bitmap a, int y, Bitmap b, int y0)
        {
            // Samples x = 0, 10, ..., 330, which is 34 pixels, across the 340-pixel page width.
            for (int x = 0; x < 340; x += 10) if (a.GetPixel(x, y) != b.GetPixel(x, y0)) return false;
            return true;
        }

        private static Bitmap LongCapture(Page page, bool up)
        {
            page.Show();
            Ui.Pump(() => false, 300);
            // Mono hands the wheel to the focused window, not the one under the cursor, and lets the
            // status pill take the focus, which on Windows it never does: the page takes it back.
            using (Timer focus = new Timer { Interval = 20 })
            {
                focus.Tick += delegate { if (!page.ContainsFocus) page.Focus(); };
                focus.Start();
                // The focus timer is disposed only after Run returns, so it keeps taking the focus
                // back for the whole capture.
                return ScrollCapture.Run(page.Bounds, up);
            }
        }

        [Fact]
        public void LongCaptureStitchesAWindowThatScrollsToItsEnd()
        {
            Ui.Run(() =>
            {
                using (Page page = new Page(1500, 0))
                using (Bitmap shot = LongCapture(page, false))
                {
                    Assert.False(ScrollCapture.Active);
                    // 1500 content rows against a 480-row view must stitch into exactly 1500 rows,
                    // and every seventh row must sit at its own y.
                    Assert.Equal(1500, shot.Height);
                    for (int y = 0; y < shot.Height; y += 7) Assert.True(SameRow(shot, y, page.Content, y), "row " + y);
                }
            });
        }

        [Fact]
        public void AStickyHeaderIsKeptOnceAtTheTop()
        {
            Ui.Run(() =>
            {
                using (Page page = new Page(1500, 40, atEnd: true))
                using (Bitmap shot = LongCapture(page, true))
                {
                    // Starting at the end and scrolling up, the fixed 40-row header must appear
                    // once, above all 1500 content rows, and not repeat in each screen.
                    Assert.Equal(40 + 1500, shot.Height);
                    for (int y = 0; y < 40; y += 3) Assert.True(SameRow(shot, y, page.Header, y), "header row " + y);
                    for (int y = 0; y < 1500; y += 7) Assert.True(SameRow(shot, 40 + y, page.Content, y), "row " + y);
                }
            });
        }

        [Fact]
        public void ALongCaptureStopsAtMaxHeight()
        {
            Ui.Run(() =>
            {
                // The content is 3000 rows taller than the cap. Matching the very last row shows
                // the stitching is still aligned where the cutoff falls.
                using (Page page = new Page(ScrollCapture.MaxHeight + 3000, 0, view: 760))
                using (Bitmap shot = LongCapture(page, false))
                {
                    Assert.Equal(ScrollCapture.MaxHeight, shot.Height);
                    Assert.True(SameRow(shot, ScrollCapture.MaxHeight - 1, page.Content, ScrollCapture.MaxHeight - 1));
                }
            });
        }

        [Fact]
        public void EscThroughTheKeyboardHookStopsALongCapture()
        {
            Ui.Run(() =>
            {
                // A Resident is created first, since per the test's name the Esc has to pass
                // through its keyboard hook.
                Resident resident = new Resident();
                try
                {
                    using (Page page = new Page(6000, 0))
                    using (Timer t = new Timer { Interval = 1500 })
                    {
                        // The timer stops itself first, so Esc is sent once, 1.5 s into the
                        // capture.
                        t.Tick += delegate { t.Stop(); Ui.Xdotool("key Escape"); };
                        t.Start();
                        using (Bitmap shot = LongCapture(page, false))
                        {
                            // The result must be taller than one 480-row view and far shorter than
                            // the 6000-row page, and its last row must still match, so the part
                            // kept before the stop is aligned.
                            Assert.InRange(shot.Height, 481, 5000);
                            Assert.True(SameRow(shot, shot.Height - 1, page.Content, shot.Height - 1));
                        }
                    }
                }
                finally { resident.ExitThread(); }
            });
        }
    }
}
