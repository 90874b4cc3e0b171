/*
 * Drives the setup wizard and the uninstaller end to end on the shared UI thread, and checks what
 * they leave on disk, in the registry and in settings. It also pins the rules that turn a
 * download's zone mark into a source name. A zone mark is written beside the running executable,
 * then the Install button is clicked. The form's private stage field is polled until it reaches 2
 * for success or 3 for failure. Each uninstall dialog is answered from a timer. The first test
 * depends on its order: install, reinstall, refused uninstall, then accepted uninstall.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ScreenShot.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Path of the zone-identifier mark beside the running executable; Mark writes it and the
        /// first test deletes it in its finally block.
        /// </summary>
        private static readonly string Zone = Application.ExecutablePath + ":Zone.Identifier";

        /// <summary>
        /// A ZoneId=3 mark with a HostUrl is what the installer takes its download source from;
        /// each call overwrites the previous mark.
        /// </summary>
        private static void Mark(string host) { File.WriteAllText(Zone, "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + host + "\r\n"); }

        // Clicks the wizard's Install button and waits for the worker to finish.
        private static int Install(SetupForm form)
        {
            ToolBar surface = Ui.Get<ToolBar>(form, "surface");
            surface.Items.Last().Click();
            // Stage 2 is a finished install and 3 a failed one, so waiting for at least 2 covers
            // both, and the caller asserts which one it got.
            Assert.True(Ui.Pump(() => Ui.Get<int>(form, "stage") >= 2));
            return Ui.Get<int>(form, "stage");
        }

        /// <summary>Answers the confirmation and acknowledges what follows; gives how many boxes showed.</summary>
        private static int Uninstall(string answer)
        {
            // The count shows which dialogs appeared: 1 when the answer is No and only the
            // confirmation shows, 2 when Yes also brings an acknowledgement.
            int shown = 0;
            using (Timer t = new Timer { Interval = 100 })
            {
                // MessageBox is a form of its own under Mono: its button is pressed like a user would.
                t.Tick += delegate
                {
                    // Program.Uninstall blocks in the dialog's modal loop, which still delivers
                    // these ticks; the forms are copied to an array because a click closes a form
                    // and changes OpenForms while it is walked.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        foreach (Button b in f.Controls.OfType<Button>())
                            if (b.Text == answer || b.Text == "OK")
                            {
                                shown++;
                                b.PerformClick();
                                // Only one button is pressed per tick, so each dialog is answered
                                // once, at least 100 ms after the previous one.
                                return;
                            }
                };
                t.Start();
                Program.Uninstall();
            }
            return shown;
        }

        [Fact]
        public void TheWizardInstallsAndUninstallRemovesItAll()
        {
            Ui.Run(() =>
            {
                try
                {
                    // The lowercased host and the src query value become the stored source, so
                    // this mark gives dorlefen.example/newsletter.
                    Mark("https://dorlefen.example/setup.exe?src=Newsletter");
                    using (SetupForm form = new SetupForm())
                    {
                        form.Show();
                        ToolBar surface = Ui.Get<ToolBar>(form, "surface");
                        // The second-to-last toolbar item switches the desktop shortcut on; the
                        // reinstall below leaves it off, so that link is removed.
                        surface.Items[surface.Items.Count - 2].Click();             // the desktop box
                        Assert.Equal(2, Install(form));
                    }
                    byte[] payload;
                    // The installed exe must match the embedded resource byte for byte.
                    using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("Dorlefen.exe"))
                    using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); payload = m.ToArray(); }
                    Assert.Equal(payload, File.ReadAllBytes(InstallInfo.Exe));
                    Assert.Contains(InstallInfo.Exe, File.ReadAllText(InstallInfo.StartMenuLink));
                    Assert.Contains(InstallInfo.Exe, File.ReadAllText(InstallInfo.DesktopLink));
                    Assert.True(AutoStart.Enabled);
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InstallInfo.UninstallKey))
                    {
                        Assert.Equal(Installer.Version, k.GetValue("DisplayVersion"));
                        Assert.Equal("\"" + InstallInfo.Exe + "\" /uninstall", k.GetValue("UninstallString"));
                    }
                    Assert.Equal("dorlefen.example/newsletter", Settings.GetString("Source", ""));

                    // Again, with the desktop box off and another zone mark: the stored source stays.
                    Mark("https://elsewhere.example/x.exe");
                    using (SetupForm form = new SetupForm()) { form.Show(); Assert.Equal(2, Install(form)); }
                    Assert.False(File.Exists(InstallInfo.DesktopLink));
                    Assert.Equal("dorlefen.example/newsletter", Settings.GetString("Source", ""));

                    // Declining keeps the exe and autostart in place; accepting then removes the
                    // folder, the start menu link, autostart and the uninstall registry key.
                    Assert.Equal(1, Uninstall("No"));
                    Assert.True(File.Exists(InstallInfo.Exe) && AutoStart.Enabled);
                    Assert.Equal(2, Uninstall("Yes"));
                    Assert.False(Directory.Exists(InstallInfo.Dir));
                    Assert.False(File.Exists(InstallInfo.StartMenuLink));
                    Assert.False(AutoStart.Enabled);
                    Assert.Null(Registry.CurrentUser.OpenSubKey(InstallInfo.UninstallKey));
                }
                finally { File.Delete(Zone); }
            });
        }

        [Fact]
        public void AnInstallThatCannotWriteItsFolderSaysWhy()
        {
            Ui.Run(() =>
            {
                // A plain file is put at the folder's path, after its parent is made, so creating
                // the install folder fails and the wizard ends in stage 3 with a non-empty error
                // text.
                if (Directory.Exists(InstallInfo.Dir)) Directory.Delete(InstallInfo.Dir, true);
                Directory.CreateDirectory(Path.GetDirectoryName(InstallInfo.Dir));
                File.WriteAllText(InstallInfo.Dir, "a file where the folder should be");
                try
                {
                    using (SetupForm form = new SetupForm())
                    {
                        form.Show();
                        Assert.Equal(3, Install(form));
                        Assert.False(string.IsNullOrEmpty(Ui.Get<string>(form, "error")));
                    }
                }
                finally { File.Delete(InstallInfo.Dir); }
            });
        }

        [Fact]
        public void TheDownloadSourceComesFromTheZoneMark()
        {
            string exe = Path.Combine(Path.GetTempPath(), "zone-test.exe");
            Func<string, string> detect = zone =>
            {
                File.WriteAllText(exe + ":Zone.Identifier", zone.Replace("|", "\r\n"));
                return DownloadSource.Detect(exe);
            };
            try
            {
                // Clears any mark left from an earlier run, so the first case sees none and gives
                // local.
                File.Delete(exe + ":Zone.Identifier");
                Assert.Equal("local", DownloadSource.Detect(exe));
                Assert.Equal("dorlefen.example/blog", detect("HostUrl=https://www.Dorlefen.example/d/Blog/"));
                Assert.Equal("dorlefen.example/ads", detect("ReferrerUrl=https://news.example/|HostUrl=https://dorlefen.example/d/x?src=ads"));
                Assert.Equal("dorlefen.example", detect("HostUrl=https://dorlefen.example/get"));
                Assert.Equal("news.example", detect("HostUrl=https://cdn.example/f.exe|ReferrerUrl=https://www.news.example/post"));
                Assert.Equal("cdn.example", detect("HostUrl=https://cdn.example/f.exe|ReferrerUrl=about:blank"));
                Assert.Equal("web", detect("HostUrl=ftp://files.example/f.exe|ReferrerUrl=/relative"));
            }
            finally { File.Delete(exe + ":Zone.Identifier"); }
        }
    }
}
