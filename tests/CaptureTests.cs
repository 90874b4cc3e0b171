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
        private static void Key(Form f, Keys k)
        {
            Message m = new Message();
            f.GetType().GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(f, new object[] { m, k });
        }

        private static void Mouse(Form f, string handler, int x, int y)
        {
            Ui.Call(f, handler, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        [Fact]
        public void CtrlPrtScAreaEnterSavesThePngAndCopiesItAndExitEnds()
        {
            Ui.Run(() =>
            {
                using (Form orange = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 50, 400, 300), BackColor = Color.FromArgb(255, 140, 0) })
                {
                    orange.Show();
                    Ui.Pump(() => false, 500);
                    string[] before = Directory.Exists(Resident.Folder) ? Directory.GetFiles(Resident.Folder) : new string[0];
                    Settings.Set("Beauty", 0);
                    Resident resident = new Resident();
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
                                Key(overlay, Keys.Enter);
                            }
                            else if (step == 2 && editor != null) { step = 3; Key(editor, Keys.Enter); }
                            else if (step == 3 && Directory.GetFiles(Resident.Folder).Length > before.Length)
                            {
                                step = 4;
                                ToolStripItem exit = Ui.Get<NotifyIcon>(resident, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last();
                                Assert.Equal(Localizer.Localize("tray.exit"), exit.Text);
                                Ui.Call(exit, "OnClick", EventArgs.Empty);                // the menu's own click
                            }
                        };
                        t.Start();
                        Application.Run(resident); // tray.exit ends it
                    }
                    Assert.Equal(4, step);
                    string png = Directory.GetFiles(Resident.Folder).Except(before).Single();
                    using (Bitmap saved = new Bitmap(png))
                    {
                        Assert.Equal(new Size(200, 150), saved.Size);
                        Assert.Equal(Color.FromArgb(255, 140, 0).ToArgb(), saved.GetPixel(100, 75).ToArgb());
                    }
                    Assert.True(Clipboard.ContainsImage());
                }
            });
        }
    }
}
