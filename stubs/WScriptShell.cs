// Stand-in for the Windows shell's "WScript.Shell" object, which InstallInfo.CreateShortcut asks
// for through Interaction.CreateObject. Mono has no COM, but CreateObject finds this class by its
// ProgId. Its shortcut is a small text file that names its target and working folder.
using System.IO;
using System.Runtime.InteropServices;

namespace ScreenShot.Stubs
{
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public WshShortcut CreateShortcut(string path) { return new WshShortcut { FullName = path }; }
    }

    public class WshShortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllText(FullName, "[Shortcut]\nTargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\n");
        }
    }
}
