using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenShot
{
    /// <summary>
    /// Installs the bundled program: the filesystem layout, shortcuts, registration
    /// and launch.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Three parts, for example "1.4.2". The same string is registered and shown in the wizard.
        /// </summary>
        public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// A null choice leaves that setting as it is.
        /// </summary>
        public static void Install(bool? autostart, bool? desktop)
        {
            // Overwriting a running image would fail; close it first.
            InstallInfo.KillRunning();

            Directory.CreateDirectory(InstallInfo.Dir);

            // Extracting beside the target first means a failed extraction leaves the installed
            // exe untouched.
            string tmp = InstallInfo.Exe + ".new";
            using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("Dorlefen.exe")
                ?? throw new InvalidOperationException("payload missing"))
            using (FileStream f = File.Create(tmp))
                s.CopyTo(f);

            // Just killed, so the file is briefly still held while the process goes away.
            for (int tries = 0; ; tries++)
            {
                // This allows up to 21 attempts about 250 ms apart, roughly 5 s in all, before the
                // error propagates. If Delete succeeded but Move failed, the next pass skips the
                // delete.
                try
                {
                    if (File.Exists(InstallInfo.Exe)) File.Delete(InstallInfo.Exe);
                    File.Move(tmp, InstallInfo.Exe);
                    break;
                }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && tries < 20)
                { Thread.Sleep(250); }
            }

            InstallInfo.CreateShortcut(InstallInfo.StartMenuLink, InstallInfo.Exe);
            if (desktop == true) InstallInfo.CreateShortcut(InstallInfo.DesktopLink, InstallInfo.Exe);
            else if (desktop == false) { try { File.Delete(InstallInfo.DesktopLink); } catch { } }
            if (autostart != null) AutoStart.Enabled = autostart.Value;
            else if (AutoStart.Enabled) AutoStart.Enabled = true; // re-point a moved exe at its new path

            InstallInfo.Register(Version);
            // Only when no source is stored yet: where the file was downloaded from, read
            // off its zone mark. An existing Settings value is never overwritten.
            if (Settings.GetString("Source", "").Length == 0)
            {
                // A failed detection returns "", so nothing is stored and a later install tries
                // again.
                string src = DownloadSource.Detect();
                if (src.Length > 0) Settings.SetString("Source", src);
            }
        }

        public static void Launch()
        {
            Process.Start(new ProcessStartInfo(InstallInfo.Exe) { WorkingDirectory = InstallInfo.Dir, UseShellExecute = true });
        }
    }
}
