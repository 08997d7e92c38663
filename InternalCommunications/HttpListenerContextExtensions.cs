/*
 * Extension methods that end an HttpListener response with a string, a 404 text, a redirect or an
 * image, and that read a URL-encoded POST body into a dictionary. Each Return and Redirect method
 * closes the output, so it must be the last thing a handler does with the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;
using System.IO;

namespace InternalCommunications
{
    static class HttpListenerContextExtensions
    {
        public static void ReturnString(this HttpListenerContext ctx, string s)
        {
            var response = ctx.Response;
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
                // The length is set before writing, since headers go out with the first write.
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                response.OutputStream.Close();
            }
        }

        public static void Return404(this HttpListenerContext ctx, string s = "")
        {
            // The status must be set before ReturnString writes the body.
            ctx.Response.StatusCode = 404;
            ReturnString(ctx, s);
        }

        public static void Redirect(this HttpListenerContext ctx, string url = null)
        {
            if (url == null)
                url = ctx.Request.Url.ToString();
            ctx.Response.Redirect(url);
            ctx.Response.Close();
        }

        public static void ReturnImage(this HttpListenerContext ctx, Stream imageStream)
        {
            try
            {
                byte[] bytes = _readAll(imageStream);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                ctx.Response.Close();
            }
        }

        private static byte[] _readAll(Stream stream)
        {
            IList<byte> bytes = new List<byte>();
            int read;
            while ((read = stream.ReadByte()) != -1)
                bytes.Add(Convert.ToByte(read));
            return bytes.ToArray();
        }

        public static IDictionary<string, string> GetPostData(this HttpListenerContext ctx)
        {
            String postData = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            return _parse(postData);
        }

        private static IDictionary<string, string> _parse(string postData)
        {
            var kvPairs = postData.Split('&');
            var splitKv = kvPairs.Select(s => s.Split('='));
            var correctKv = splitKv.Where(s => s.Count() == 2);
            // Pairs without exactly one '=' are dropped, values are URL-decoded but keys are not,
            // and a repeated key makes ToDictionary throw. Example:
            // "Passord=a%20b&x&KeepLoggedIn=keep" gives Passord "a b" and KeepLoggedIn "keep".
            return correctKv.ToDictionary(s => s.ElementAt(0), s => HttpUtility.UrlDecode(s.ElementAt(1)));
        }
    }
}
