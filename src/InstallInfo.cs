using System;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace ScreenShot
{
    /// <summary>
    /// Where the per-user install lives: the program folder, its shortcuts and its uninstall
    /// registration.
    /// </summary>
    internal static class InstallInfo
    {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dorlefen";

        public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dorlefen");
        public static string Exe => Path.Combine(Dir, "Dorlefen.exe");
        // SpecialFolder.Programs is the same folder, but is empty where Windows is not.
        public static string StartMenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Dorlefen.lnk");
        public static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dorlefen.lnk");

        /// <summary>Ends every other running copy of the program.</summary>
        public static void KillRunning()
        {
            int me = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName("Dorlefen"))
                using (p)
                {
                    if (p.Id == me) continue;
                    try { p.Kill(); p.WaitForExit(3000); } catch (Exception) { } // already gone
                }
        }

        public static void CreateShortcut(string link, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            dynamic lnk = shell.CreateShortcut(link);
            lnk.TargetPath = target;
            lnk.WorkingDirectory = Path.GetDirectoryName(target);
            lnk.Save();
        }

        /// <summary>The per-user entry of installed programs; uninstalling runs the exe with /uninstall.</summary>
        public static void Register(string version)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Dorlefen");
                k.SetValue("DisplayVersion", version);
                k.SetValue("InstallLocation", Dir);
                k.SetValue("DisplayIcon", Exe);
                k.SetValue("UninstallString", "\"" + Exe + "\" /uninstall");
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
            }
        }
    }

    /// <summary>Start with Windows: the per-user Run value.</summary>
    internal static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Enabled
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("Dorlefen") != null;
            }
            set
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (value) k.SetValue("Dorlefen", "\"" + InstallInfo.Exe + "\"");
                    else k.DeleteValue("Dorlefen", false);
            }
        }
    }
}
