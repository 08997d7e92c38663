/*
 * Logs out on request: clears the authentication cookie through LoginManager and redirects to the
 * page named by the optional "page" query parameter, or to "/" without one. The cookie header is
 * added before Redirect because Redirect closes the response.
 */
using System;
using System.Net;
using Common;
using RazorEngine;

namespace InternalCommunications
{
    public class Logout : SimpleWebServer
    {
        string _url;
        private LoginManager _loginManager;

        public Logout(LoginManager loginManager, Action<string> logMessage, string url)
            : base(logMessage, url)
        {
            _url = url;
            _loginManager = loginManager;
        }

        protected override void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                string page = "/";
                if (ctx.Request.QueryString["page"] != null)
                    page = ctx.Request.QueryString["page"];
                _loginManager.Logout(ctx);
                ctx.Redirect(page);
            }
            catch (Exception e)
            {
                _logMessage("Exception in RegelSetupServer: " + e + ", " + e.StackTrace);
                Return404(ctx, "Internal error");
            }
        }
    }
}
