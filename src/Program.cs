using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenShot
{
    /// <summary>
    /// The resident program: started with no arguments it stays in the tray and takes a
    /// screenshot on Ctrl+PrtSc; "/uninstall" removes the install.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) Uninstall();
            else Application.Run(new Resident());
        }

        /// <summary>Removes what Installer.Install wrote, after asking; the screenshots stay.</summary>
        internal static void Uninstall()
        {
            if (MessageBox.Show(Localizer.Localize("un.confirm"), "Dorlefen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            InstallInfo.KillRunning();
            foreach (string link in new[] { InstallInfo.StartMenuLink, InstallInfo.DesktopLink })
                if (File.Exists(link)) File.Delete(link);
            AutoStart.Enabled = false;
            Registry.CurrentUser.DeleteSubKeyTree(InstallInfo.UninstallKey, false);
            try { Directory.Delete(InstallInfo.Dir, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Windows keeps the running exe locked: the folder goes once this process has ended.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + InstallInfo.Dir + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
            }
            MessageBox.Show(Localizer.Localize("un.done"), "Dorlefen");
        }
    }

    /// <summary>The tray icon, its menu and the Ctrl+PrtSc / Esc keyboard hook.</summary>
    internal sealed class Resident : ApplicationContext
    {
        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string name);

        private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
        private const int VK_SNAPSHOT = 0x2C, VK_ESCAPE = 0x1B, VK_CONTROL = 0x11;

        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Dorlefen");

        private readonly NotifyIcon tray = new NotifyIcon();
        // Owns a handle on the UI thread, so the hook's thread can hand work over to it.
        private readonly Control ui = new Control();
        private readonly HookProc proc;
        private readonly IntPtr hook;
        private bool busy;

        public Resident()
        {
            ui.CreateControl();
            tray.Icon = AppIcon.Small();
            tray.Text = "Dorlefen";
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Opening += delegate { BuildMenu(); };
            BuildMenu();
            Localizer.Changed += BuildMenu;
            tray.Visible = true;

            proc = OnKey;
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
                MessageBox.Show(Localizer.Localize("hook.fail"), "Dorlefen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void BuildMenu()
        {
            ToolStripItemCollection m = tray.ContextMenuStrip.Items;
            m.Clear();
            m.Add(Localizer.Localize("tray.capture"), null, delegate { Capture(); });
            m.Add(Localizer.Localize("tray.folder"), null, delegate
            {
                Directory.CreateDirectory(Folder);
                Process.Start("explorer.exe", "\"" + Folder + "\"");
            });
            ToolStripMenuItem lang = new ToolStripMenuItem(Localizer.Localize("tray.language"));
            for (int i = 0; i < Localizer.Codes.Length; i++)
            {
                string code = Localizer.Codes[i];
                lang.DropDownItems.Add(new ToolStripMenuItem(Localizer.NativeNames[i], null, delegate { Localizer.Current = code; })
                { Checked = i == Localizer.CurrentIndex });
            }
            m.Add(lang);
            m.Add(new ToolStripMenuItem(Localizer.Localize("tray.autostart"), null, delegate { AutoStart.Enabled = !AutoStart.Enabled; })
            { Checked = AutoStart.Enabled });
            m.Add(new ToolStripSeparator());
            m.Add(Localizer.Localize("tray.exit"), null, delegate { ExitThread(); });
        }

        // Runs on the hook's thread: the capture is handed to the UI thread, Esc only raises the flag
        // that the long capture polls.
        private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN))
            {
                int vk = Marshal.ReadInt32(lParam);
                if (vk == VK_SNAPSHOT && GetAsyncKeyState(VK_CONTROL) < 0)
                {
                    ui.BeginInvoke((Action)Capture);
                    return (IntPtr)1;
                }
                if (vk == VK_ESCAPE && ScrollCapture.Active) ScrollCapture.StopRequested = true;
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        /// <summary>Overlay, then the capture of the chosen kind, then the editor; OK saves and copies.</summary>
        public void Capture()
        {
            if (busy) return;
            busy = true;
            try
            {
                Rectangle area; CaptureKind kind; Bitmap shot = null;
                using (SelectionOverlay overlay = new SelectionOverlay())
                {
                    if (overlay.ShowDialog() != DialogResult.OK) return;
                    area = overlay.Area; kind = overlay.Kind;
                    if (kind == CaptureKind.Normal) shot = overlay.Crop();
                }
                if (kind != CaptureKind.Normal) shot = ScrollCapture.Run(area, kind == CaptureKind.LongUp);
                using (shot)
                using (EditorForm editor = new EditorForm(shot))
                {
                    if (editor.ShowDialog() != DialogResult.OK) return;
                    using (Bitmap result = editor.Render()) Save(result);
                }
                tray.ShowBalloonTip(3000, "Dorlefen", Localizer.Localize("saved.copied"), ToolTipIcon.Info);
            }
            catch (Exception e)
            {
                tray.ShowBalloonTip(5000, Localizer.Localize("err"), e.Message, ToolTipIcon.Error);
            }
            finally { busy = false; }
        }

        /// <summary>A PNG in the Pictures folder, and the same image on the clipboard.</summary>
        private static void Save(Bitmap image)
        {
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, "Dorlefen_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
            image.Save(file, ImageFormat.Png);
            // The clipboard keeps its own copy: the caller disposes image, and the clipboard may be
            // read after that.
            Clipboard.SetImage(new Bitmap(image));
        }

        protected override void ExitThreadCore()
        {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            Localizer.Changed -= BuildMenu;
            tray.Visible = false;
            tray.Dispose();
            ui.Dispose();
            base.ExitThreadCore();
        }
    }
}
