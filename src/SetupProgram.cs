using System;
using System.Windows.Forms;

namespace ScreenShot
{
    /// <summary>The setup program: the wizard that installs the Dorlefen.exe it carries.</summary>
    internal static class SetupProgram
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
        }
    }
}
