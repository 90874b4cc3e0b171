using System.Drawing;

namespace ScreenShot
{
    /// <summary>
    /// The program's icon. No art ships with the program: this is a blank placeholder, a plain
    /// square in the accent colour.
    /// </summary>
    internal static class AppIcon
    {
        public static Icon Small() { return Icon.FromHandle(Picture(16).GetHicon()); }

        public static Bitmap Picture(int size)
        {
            Bitmap b = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(b))
                Theme.Fill(g, new RectangleF(0, 0, size, size), size / 5f, Theme.Accent);
            return b;
        }
    }
}
