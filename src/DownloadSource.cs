/*
 * Works out a short source label for the running executable from its Zone.Identifier stream.
 * ReadZone opens the stream through CreateFile. Detect picks out the HostUrl and ReferrerUrl
 * lines, TryUri keeps each only as an absolute http or https address, and Param and Clean reduce
 * the result to a short lowercase token. The label is "local" when no stream exists, "web" when
 * neither URL parses, and an empty string on any exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ScreenShot
{
    /// <summary>
    /// Reads where the installer file came from, through its zone mark ("Zone.Identifier"
    /// NTFS alternate data stream, which browsers and Windows attach on download).
    /// </summary>
    internal static class DownloadSource
    {
        /// <summary>Host of where it was downloaded from.</summary>
        public static string Detect() => Detect(System.Windows.Forms.Application.ExecutablePath);

        /// <summary>
        /// A download from the fixed host checked below yields that host plus a tag. The tag comes
        /// from the src query parameter, or else from a /d/&lt;tag&gt; path; e.g. a path /d/Promo/
        /// with no src gives the host followed by "/promo". Any other download reports the referrer
        /// host first, then the download host.
        /// </summary>
        public static string Detect(string exePath)
        {
            try
            {
                string zone = ReadZone(exePath);
                if (zone == null) return "local";
                string host = null, referrer = null;
                // Lines are split on '\n' and trimmed, so a trailing '\r' drops off. If a key
                // appears twice, the later line wins.
                foreach (string line in zone.Split('\n'))
                {
                    string t = line.Trim();
                    if (t.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) host = t.Substring(8);
                    else if (t.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) referrer = t.Substring(12);
                }
                Uri h = TryUri(host), r = TryUri(referrer);
                if (h != null && Clean(h.Host) == "dorlefen.example")
                {
                    string src = Param(h.Query, "src");
                    if (src.Length == 0 && h.AbsolutePath.StartsWith("/d/", StringComparison.OrdinalIgnoreCase))
                        src = Clean(h.AbsolutePath.Substring(3).Trim('/'));
                    return src.Length > 0 ? "dorlefen.example/" + src : "dorlefen.example";
                }
                if (r != null) return Clean(r.Host);
                if (h != null) return Clean(h.Host);
                return "web";
            }
            catch { return ""; }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr sec, uint disposition, uint flags, IntPtr template);

        // The stream is opened as "<exe>:Zone.Identifier"; FILE_SHARE_READ leaves the
        // file readable by others while it is open.
        private static string ReadZone(string path)
        {
            using (SafeFileHandle h = CreateFile(path + ":Zone.Identifier", 0x80000000 /*GENERIC_READ*/,
                1 /*FILE_SHARE_READ*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return null; // no ADS: run locally, was not downloaded
                using (FileStream fs = new FileStream(h, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs)) return sr.ReadToEnd();
            }
        }

        private static Uri TryUri(string s) =>
            !string.IsNullOrEmpty(s) && Uri.TryCreate(s, UriKind.Absolute, out Uri u)
                && (u.Scheme == "http" || u.Scheme == "https") ? u : null;

        /// <summary>
        /// Returns the first name= pair, matched case-insensitively, percent-decoded and cleaned;
        /// e.g. src=News%20Letter gives "newsletter". An empty string means the parameter was not
        /// found.
        /// </summary>
        private static string Param(string query, string name)
        {
            string q = query.TrimStart('?');
            foreach (string pair in q.Split('&'))
                if (pair.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return Clean(Uri.UnescapeDataString(pair.Substring(name.Length + 1)));
            return "";
        }

        // Lowercase [a-z0-9.-_] only, at most 64 characters - the value lands in the settings.
        private static string Clean(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            if (s.StartsWith("www.")) s = s.Substring(4);
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
                if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '-' || c == '_') b.Append(c);
            return b.Length > 64 ? b.ToString(0, 64) : b.ToString();
        }
    }
}
