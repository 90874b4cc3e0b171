/*
 * Checks the image editor's translate tool against a local stub HTTP server. A bitmap of drawn
 * text is opened in an EditorForm, translation to the "es" language is started through the form's
 * private method, and the status text and the added layer are read back by reflection. One test
 * checks the pieces of a successful layer; the other checks the status for a blank page, a stopped
 * server and a PATH pointing nowhere.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ScreenShot.Stubs;
using Xunit;

namespace ScreenShot.Tests
{
    public class TranslateTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read and released so the
            // stub server can listen on it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Bitmap Page(params string[] lines)
        {
            // Lines are drawn 60 px apart from y=30 in dark blue 26 px text on a near-white
            // background, so two lines sit at y=30 and y=90; with no lines the page is blank.
            Bitmap b = new Bitmap(520, 160);
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("DejaVu Sans", 26, GraphicsUnit.Pixel))
            using (SolidBrush ink = new SolidBrush(Color.FromArgb(30, 30, 90)))
            {
                g.Clear(Color.FromArgb(250, 248, 235));
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], f, ink, 20, 30 + i * 60);
            }
            return b;
        }

        // Runs the editor's translate tool as a click on a language pill does; gives the status and the layer.
        private static string Translate(Bitmap image, string url, out object layer)
        {
            // The editor sends its request to the URL in this setting, here the stub server.
            Settings.SetString("TranslateUrl", url);
            using (EditorForm form = new EditorForm(image))
            {
                form.Show();
                Ui.Call(form, "StartTranslate", "es");
                // Waits up to 60 seconds for the private translating flag to drop.
                Assert.True(Ui.Pump(() => !Ui.Get<bool>(form, "translating"), 60000));
                IList items = Ui.Get<IList>(form, "items");
                // The newest item is taken as the translation layer, or null when nothing was
                // added.
                layer = items.Count > 0 ? items[items.Count - 1] : null;
                string status = Ui.Get<string>(form, "status");
                if (layer != null)
                {
                    // Ctrl+Z must undo the layer and leave no items; the layer object can still be
                    // read afterwards.
                    Ui.Key(form, Keys.Control | Keys.Z);
                    Assert.Equal(0, items.Count);
                }
                return status;
            }
        }

        [Fact]
        public void TranslateCoversEachLineWithItsTranslationInTheSampledColours()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener server = TranslateServer.Start(url);
            try
            {
                Ui.Run(() =>
                {
                    using (Bitmap image = Page("Hello world", "Good morning"))
                    {
                        object layer;
                        // tr.done is formatted with the count of translated lines, 2 here.
                        Assert.Equal(Localizer.LocalizeFormat("tr.done", 2), Translate(image, url, out layer));
                        IList pieces = Ui.Get<IList>(layer, "Pieces");
                        Assert.Equal(2, pieces.Count);
                        // Each expected text is the line with every word reversed, behind an [es]
                        // tag.
                        Assert.Equal("[es] olleH dlrow", Ui.Get<string>(pieces[0], "Text"));
                        Assert.Equal("[es] dooG gninrom", Ui.Get<string>(pieces[1], "Text"));
                        RectangleF first = Ui.Get<RectangleF>(pieces[0], "Rect");
                        // The first piece should start near the first line's y=30, and the second
                        // should lie wholly below it.
                        Assert.InRange(first.Y, 20, 45);
                        Assert.True(Ui.Get<RectangleF>(pieces[1], "Rect").Y > first.Bottom);
                        // The background (250,248,235) has a brightness of about 0.95 and the ink
                        // (30,30,90) about 0.24, hence the 0.8 and 0.4 bounds.
                        Assert.True(Ui.Get<Color>(pieces[0], "Bg").GetBrightness() > 0.8f);
                        Assert.True(Ui.Get<Color>(pieces[0], "Fg").GetBrightness() < 0.4f);
                    }
                });
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void NoTextNoConnectionAndNoOcrLanguageEachSaySo()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener server = TranslateServer.Start(url);
            Ui.Run(() =>
            {
                object layer;
                using (Bitmap blank = Page())
                    Assert.Equal(Localizer.Localize("tr.none"), Translate(blank, url, out layer));
                // Stopping the server before the second call makes its request fail, giving
                // tr.noconn; the server stays stopped for the third call.
                server.Stop();
                using (Bitmap image = Page("Hello world"))
                    Assert.Equal(Localizer.Localize("tr.noconn"), Translate(image, url, out layer));
                string path = Environment.GetEnvironmentVariable("PATH");
                // With PATH at a missing directory the expected status joins tr.fail and
                // ocr.nolang; PATH is restored in finally so later tests see the real one.
                Environment.SetEnvironmentVariable("PATH", "/nonexistent");
                try
                {
                    using (Bitmap image = Page("Hello world"))
                        Assert.Equal(Localizer.Localize("tr.fail") + Localizer.Localize("ocr.nolang"), Translate(image, url, out layer));
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
                // The last failure added no layer.
                Assert.Null(layer);
            });
        }
    }
}
