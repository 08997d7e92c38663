/*
 * Guards web pages with a password: a request passes when it carries a valid forms-authentication
 * ticket cookie, otherwise a posted password is checked or the login form is returned.
 * CookieEllerLoginOK is the entry point; it classifies the request via _sjekkStatus, and on a
 * correct password sets the cookie and redirects so the next request passes on the cookie alone.
 * The form is rendered from embedded Razor templates, with the header template compiled first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Security;
using Common;
using RazorEngine;
using RazorEngine.Templating;

namespace InternalCommunications
{
    public class LoginManager
    {
        private readonly string _hashedPassord;
        private readonly string _cookieName = "TimeBreakAuthCookie";

        public LoginManager(string hashedPassord)
        {
            // A stored hash that matches the empty password counts as no password set; the empty
            // value then makes CookieEllerLoginOK refuse every request with a notice.
            if (PassordHashing.SjekkPassord("", hashedPassord))
            {
                _hashedPassord = "";
                return;
            }
            _hashedPassord = hashedPassord;
        }

        public bool ErLoggetInn(HttpListenerContext ctx)
        {
            return _cookieOK(ctx);
        }

        /// <summary>
        /// Returns true only for a valid cookie; otherwise it has already written the response
        /// (notice, redirect or form), so the caller must stop handling the request.
        /// </summary>
        public bool CookieEllerLoginOK(HttpListenerContext ctx)
        {
            if (_hashedPassord == "")
            {
                ctx.ReturnString("No password set. Please set a password using the TimeBreak Control Panel application.");
                return false;
            }
            var innloggingsstatus = _sjekkStatus(ctx);
            if (innloggingsstatus == Status.InnloggetMedCookie)
                return true;

            if (innloggingsstatus == Status.InnloggetMedPassord)
            {
                // The redirect carries the Set-Cookie header from _settCookie, and the browser's
                // follow-up request then passes on the cookie.
                ctx.Redirect();
                return false;
            }
            _deleteCookie(ctx);
            _visPassordSide(ctx, innloggingsstatus);
            return false;
        }

        public void Logout(HttpListenerContext ctx)
        {
            var cookie = ctx.Request.Cookies[_cookieName];
            if (cookie != null)
                ctx.Response.Headers.Add("Set-Cookie", _cookieName + "=''");
        }
        
        private Status _sjekkStatus(HttpListenerContext ctx)
        {
            if (_cookieOK(ctx))
                return Status.InnloggetMedCookie;
            return _sjekkPassord(ctx);
        }

        private bool _cookieOK(HttpListenerContext ctx)
        {
            var cookie = ctx.Request.Cookies[_cookieName];
            if (cookie == null)
                return false;
            return _checkCookie(cookie, ctx);
        }

        private bool _checkCookie(Cookie cookie, HttpListenerContext ctx)
        {
            try
            {
                // Any failure while decrypting or reading the ticket counts as not logged in, and
                // both this cookie and one named "state" are expired in the response.
                return !FormsAuthentication.Decrypt(cookie.Value).Expired;
            }
            catch (System.Exception)
            {
                cookie.Expired = true;
                ctx.Response.SetCookie(cookie);
                var state = ctx.Request.Cookies["state"];
                if (state != null)
                {
                    state.Expired = true;
                    ctx.Response.SetCookie(state);
                }
                return false;
            }
        }

        private Status _sjekkPassord(HttpListenerContext ctx)
        {
            IDictionary<string, string> postData = ctx.GetPostData();
            // A request without a Passord field, such as a plain page load, counts as not logged
            // in rather than as a wrong password.
            if (!postData.ContainsKey("Passord"))
                return Status.IkkeInnlogget;
            string passord = postData["Passord"];
            if (!PassordHashing.SjekkPassord(passord, _hashedPassord))
                return Status.FeilPassord;
            string keepLoggedInString = postData.ContainsKey("KeepLoggedIn") ? postData["KeepLoggedIn"] : "";
            _settCookie(ctx, keepLoggedInString == "keep");
            return Status.InnloggetMedPassord;
        }

        private void _deleteCookie(HttpListenerContext ctx)
        {
            var cookie = ctx.Request.Cookies[_cookieName];
            if (cookie != null)
                ctx.Response.Headers.Add("Set-Cookie", _cookieName + "=''");
        }

        private void _settCookie(HttpListenerContext ctx, bool keepLoggedIn)
        {
            // The ticket itself is valid for 360 days and marked persistent whatever the checkbox
            // says.
            var authTicket = new FormsAuthenticationTicket(1, _cookieName, DateTime.Now, DateTime.Now.AddDays(360), true, "");
            string encryptedTicket = FormsAuthentication.Encrypt(authTicket);
            var expdate = DateTime.UtcNow.AddDays(360);
            var cookiedate = expdate.ToString("ddd, dd-MMM-yyyy H:mm:ss", CultureInfo.InvariantCulture);
            // Only when KeepLoggedIn is "keep" does the cookie get an Expires date 360 days ahead,
            // computed in UTC and written as GMT; otherwise it is a session cookie.
            string expires = keepLoggedIn ? "; Expires=" + cookiedate + " GMT" : "";
            // Assigning the header replaces any Set-Cookie value already set on this response.
            ctx.Response.Headers["Set-Cookie"] = _cookieName + "=" + encryptedTicket + "; Path=/" + expires + "; HttpOnly";
        }

        private void _visPassordSide(HttpListenerContext ctx, Status status)
        {
            string pageRelativePath = ctx.Request.Url.AbsolutePath;
            int pageNr = _getPageNr(pageRelativePath);
            ctx.ReturnString(_lagPassordForm(status == Status.FeilPassord, pageNr));
        }

        private int _getPageNr(string page)
        {
            // "/" and unknown paths give 1, "/adj" gives 2 and "/rules" gives 3.
            if (page == "/")
                return 1;
            if (page == "/adj")
                return 2;
            if (page == "/rules")
                return 3;
            return 1;
        }

        private string _lagPassordForm(bool passordOppgitt, int pageNr)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.LoginForm.cshtml");
            string data = new StreamReader(stream).ReadToEnd();
            // The model gets the negated page number, so "/adj" becomes -2.
            var modell = new Modell(){FeilPassord = passordOppgitt, PageNr = -pageNr};
            _lastInnHeaderTemplate();
            return Engine.Razor.RunCompile(data, "LoginForm", typeof(Modell), modell);
        }

        private void _lastInnHeaderTemplate()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalCommunications.Resources.Header.cshtml");
            string data = new StreamReader(stream).ReadToEnd();
            // Last inn headeren som et template for at partiell rendring i passordskjemaet skal funke
            Engine.Razor.RunCompile(data, "Header.cshtml", typeof(int), 1);
        }

        public class Modell
        {
            public bool FeilPassord { get; set; }
            public int PageNr { get; set; }
        }

        private enum Status
        {
            InnloggetMedCookie,
            InnloggetMedPassord,
            IkkeInnlogget,
            FeilPassord
        }
    }
}
