// Stand-in for Google Translate's public endpoint (/translate_a/single?client=gtx&dt=t&tl=..),
// which cannot be reached here. It answers in that endpoint's JSON format, but its "translation"
// is not one: every word of the text sent is written backwards, line by line, and the target
// code is put in front of each line, so that a result is computed from the text and can be told
// from it. Listens on the prefix given (default http://127.0.0.1:8765/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace ScreenShot.Stubs
{
    public static class TranslateServer
    {
        public static void Main(string[] args)
        {
            HttpListener l = Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/");
            Console.WriteLine("translate stand-in on " + string.Join(" ", l.Prefixes));
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add(prefix);
            l.Start();
            l.BeginGetContext(OnRequest, l);
            return l;
        }

        private static void OnRequest(IAsyncResult ar)
        {
            HttpListener l = (HttpListener)ar.AsyncState;
            HttpListenerContext c;
            try { c = l.EndGetContext(ar); l.BeginGetContext(OnRequest, l); }
            catch (Exception) { return; } // stopped
            string body;
            using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            string q = HttpUtility.ParseQueryString(body)["q"] ?? c.Request.QueryString["q"] ?? "";
            string tl = c.Request.QueryString["tl"] ?? "";
            byte[] reply = Encoding.UTF8.GetBytes(Reply(q, tl));
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(reply, 0, reply.Length);
            c.Response.Close();
        }

        // [[[translated, source, null, null, 1], ...], null, "auto"]: one sentence a line, each
        // with its line break, as the endpoint splits a text.
        public static string Reply(string q, string tl)
        {
            List<object> sentences = new List<object>();
            string[] lines = q.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string end = i < lines.Length - 1 ? "\n" : "";
                List<string> words = new List<string>();
                foreach (string w in lines[i].Split(' '))
                {
                    char[] c = w.ToCharArray();
                    Array.Reverse(c);
                    words.Add(new string(c));
                }
                sentences.Add(new object[] { "[" + tl + "] " + string.Join(" ", words) + end, lines[i] + end, null, null, 1 });
            }
            return new JavaScriptSerializer().Serialize(new object[] { sentences, null, "auto" });
        }
    }
}
