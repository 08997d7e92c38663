/*
 * Keeps the newest hundred log messages with their times and serves them as an HTML table on any
 * request. LogMessage and page rendering share one lock, so messages can be added from another
 * thread while a page is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace InternalCommunications
{
    // Når den får en request, sender den en respons med innholdet av en serie med meldinger.
    // Serien med meldinger kan modifiseres med metoden LogMessage
    public class HttpLogger : SimpleWebServer
    {
        List<KeyValuePair<DateTime, string>> _messages = new List<KeyValuePair<DateTime, string>>();
        object _lock = new object();

        /// <summary>
        /// The base server gets a logging action that discards every message.
        /// </summary>
        public HttpLogger(params string[] prefixes) : base(s => { }, prefixes)
        {
        }

        protected override void HandleRequest(HttpListenerContext ctx)
        {
            ReturnString(ctx, _makeHtml());
        }

        private string _makeHtml()
        {
            return _makeHeaders() + _makeTable() + _makeEnding();
        }

        private string _makeHeaders()
        {
            return
                "<html><head><title>Logs</title>" +
                "</head>" +
                "<body>";
        }

        private string _makeTable()
        {
            return _makeTableHeaders() + _makeTableBody() + _makeTableEnding();
        }

        private string _makeTableHeaders()
        {
            return "<table>";
        }

        private string _makeTableBody()
        {
            string body = "";
            // Holding the lock for the whole loop keeps LogMessage from adding while the list is
            // enumerated.
            lock (_lock)
                foreach (var element in _messages)
                    body += _makeTableElement(element);
            return body;
        }

        private string _makeTableElement(KeyValuePair<DateTime, string> element)
        {
            // The timestamp uses DateTime's default culture formatting; the message is
            // HTML-encoded inside pre, so markup shows as text and line breaks are kept.
            return "<tr>" + "<td>" + element.Key + "</td>" + "<td><pre>" + WebUtility.HtmlEncode(element.Value) + "</pre></td>" + "</tr>";
        }

        private string _makeTableEnding()
        {
            return "</table>";
        }

        private string _makeEnding()
        {
            return "</body>" + "</html>";
        }

        public void LogMessage(string message)
        {
            lock (_lock)
            {
                // At 100 entries, Skip keeps the newest 99, so the list holds 100 after the add.
                if (_messages.Count() >= 100)
                {
                    _messages = _messages.Skip(_messages.Count() - 99).ToList();
                }
                _messages.Add(new KeyValuePair<DateTime, string>(DateTime.Now, message));


            }
        }
    }
}
