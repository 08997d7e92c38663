/*
 * Serves files embedded as manifest resources in the assembly named by the nameSpace argument,
 * mapping each request path to a resource name. A missing resource answers 404; image files are
 * copied as raw bytes, and everything else is read as text and sent as UTF-8.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Reflection;

namespace InternalCommunications
{
    public class EmbeddedWebServer : SimpleWebServer
    {
        string _url;
        string _nameSpace;
         
        public EmbeddedWebServer(Action<string> logMessage, string url, string nameSpace)
            : base(logMessage, url)
        {
            _url = url;
            _nameSpace = nameSpace;
        }

        /// <summary>
        /// Copies a stream into a byte array in 16 KB chunks until Read returns 0.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        protected override void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                string filnavn = ctx.Request.Url.LocalPath;
                // The same value is both the assembly name and the resource prefix: with "Web",
                // the path "/css/site.css" becomes the resource "Web.css.site.css".
                using var stream = Assembly.Load(_nameSpace).GetManifestResourceStream(_nameSpace + filnavn.Replace('/', '.'));
                if (stream == null)
                {
                    Return404(ctx, "404 Not Found");
                    return;
                }
                if (_isImageFile(filnavn))
                {
                    ReturnImage(ctx, stream);
                    return;
                }
                string data = new StreamReader(stream).ReadToEnd();
                ReturnString(ctx, data);
            }
            catch (Exception e)
            {
                _logMessage("Exception in EmbeddedWebServer: " + e + ", " + e.StackTrace);
                Return404(ctx, "Internal error");
            }
        }

        private bool _isImageFile(string path)
        {
            // Only lowercase extensions match, so "/logo.PNG" is sent through the text path.
            return path.EndsWith(".png") || path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".gif");
        }
    }
}
