using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ScreenShot
{
    /// <summary>
    /// Translation through Google Translate's public endpoint. The base address is the setting
    /// "TranslateUrl". A connection failure surfaces as WebException.
    /// </summary>
    internal static class GoogleTranslate
    {
        /// <summary>The lines, translated into targetCode, one result a line.</summary>
        public static List<string> Translate(List<string> lines, string targetCode)
        {
            string url = Settings.GetString("TranslateUrl", "https://translate.googleapis.com").TrimEnd('/')
                + "/translate_a/single?client=gtx&sl=auto&dt=t&tl=" + Uri.EscapeDataString(targetCode);
            string reply;
            using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded;charset=utf-8";
                reply = web.UploadString(url, "q=" + Uri.EscapeDataString(string.Join("\n", lines)));
            }
            // [[["translated", "source", ...], ...], ...]: the sentences of the text, in order; the
            // line breaks come back inside them.
            StringBuilder all = new StringBuilder();
            object[] root = (object[])new JavaScriptSerializer().DeserializeObject(reply);
            foreach (object sentence in (object[])root[0])
                all.Append(((object[])sentence)[0] as string);
            List<string> result = new List<string>();
            foreach (string line in all.ToString().Split('\n')) result.Add(line.Trim());
            return result;
        }
    }
}
