/*
 * Base class for the small HTTP servers: it owns one HttpListener, accepts requests on a
 * background loop and hands each one to the subclass's HandleRequest on the thread pool.
 * Subclasses answer through ReturnString, Return404 or ReturnImage, each of which ends the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;

namespace InternalCommunications {
	public abstract class SimpleWebServer {
		protected System.Action<string> _logMessage;
        protected abstract void HandleRequest(HttpListenerContext ctx);
		private readonly HttpListener _listener = new HttpListener();

		/// <summary>
		/// Registers every prefix and starts listening right away, so Run only begins accepting. An
		/// empty prefix list throws.
		/// </summary>
		protected SimpleWebServer(System.Action<string> logMessage, params string[] prefixes) {
			_logMessage = logMessage;
			if (!HttpListener.IsSupported) {
				throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
			}

			if (prefixes == null || prefixes.Length == 0) {
				throw new ArgumentException("prefixes");
			}

			foreach (string s in prefixes) {
				_listener.Prefixes.Add(s);
			}

			_listener.Start();
		}

		public void Run() {
			// A single pool work item blocks on GetContext and queues each request separately, so
			// HandleRequest can run on several threads at once.
			ThreadPool.QueueUserWorkItem(o => {
				WaitCallback handleRequest = null;
				Console.WriteLine("Webserver running...");
				try {
					while (_listener.IsListening) {
                        if (handleRequest == null) {
                            handleRequest = (object c) => { HandleRequest(c as HttpListenerContext); };
                        }
                        ThreadPool.QueueUserWorkItem(handleRequest, _listener.GetContext());
					}
				} catch (Exception ex) {
					_logMessage("Exception in SimpleWebServer: " + ex + ", " + ex.StackTrace);
				}
			});
		}

        /// <summary>
        /// Sets the length before writing the UTF-8 bytes. Write failures are swallowed, and the
        /// stream is closed in every case.
        /// </summary>
        protected void ReturnString(HttpListenerContext ctx, string s) {
			try {
				byte[] buf = Encoding.UTF8.GetBytes(s);
				ctx.Response.ContentLength64 = buf.Length;
				ctx.Response.OutputStream.Write(buf, 0, buf.Length);
			} catch (Exception) {
				// Kan f.eks. skje hvis bruker har navigert vekk (og har veldig treg nettforbindelse)
				// og fått lastet inn alle bildefilene, men ikke tekstfilen
			} finally {
				// Always close the stream
				ctx.Response.OutputStream.Close();
			}
		}

        protected void Return404(HttpListenerContext ctx, string s = "") {
			// The status has to be set before ReturnString writes, because headers are sent with
			// the first write.
			ctx.Response.StatusCode = 404;
			ReturnString(ctx, s);
		}
		
		/// <summary>
		/// Copies the whole stream into memory so the length is known, and closes the response even
		/// if reading fails.
		/// </summary>
		protected void ReturnImage(HttpListenerContext ctx, Stream imageStream) {
			try {
				byte[] buffer = _readAll(imageStream);

				ctx.Response.ContentLength64 = buffer.Length;
				ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
			} finally {
				ctx.Response.Close();
			}
		}

		private byte[] _readAll(Stream stream) {
			IList<byte> bytes = new List<byte>();
			int b;
			while ((b = stream.ReadByte()) != -1) {
				bytes.Add(Convert.ToByte(b));
			}

			return bytes.ToArray();
		}

		public void Stop() {
			_listener.Stop();
			_listener.Close();
		}
	}
}
