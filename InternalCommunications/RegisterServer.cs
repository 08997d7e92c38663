/*
 * Serves a registration page to logged-in users. A POST carrying both Email and Nokkel, where
 * Nokkel equals the key LagNokkel derives from that e-mail, clears the expiry date in the shared
 * state and redirects. Any other request gets the form, rendered from Razor templates embedded in
 * the assembly, with the current expiry date and a flag for a wrong key. An exception is logged
 * and answered as a 404 with "Internal error".
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Common;
using RazorEngine;
using RazorEngine.Templating;

namespace InternalCommunications
{
    /// <summary>
    /// Registers the product: an e-mail address with its key clears the expiry date.
    /// </summary>
    public class RegisterServer : SimpleWebServer
    {
        private readonly LoginManager _loginManager;
        private readonly IDBCommunication2 _dbcomm;

        public class Modell
        {
            public DateTime? UtloepsDato { get; set; }
            public bool FeilNokkel { get; set; }
        }

        public RegisterServer(LoginManager loginManager, Action<string> logMessage, string url, IDBCommunication2 dbcomm)
            : base(logMessage, url)
        {
            _loginManager = loginManager;
            _dbcomm = dbcomm;
        }

        protected override void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                // When the login check fails, nothing is written here, so the response is left to
                // the login manager.
                if (!_loginManager.CookieEllerLoginOK(ctx))
                    return;

                var postData = ctx.GetPostData();
                bool feilNokkel = false;
                // A post that lacks either field shows the form without the wrong-key flag.
                if (postData.ContainsKey("Email") && postData.ContainsKey("Nokkel"))
                {
                    // String equality here is ordinal and case-sensitive.
                    if (postData["Nokkel"] == LagNokkel.LagNokkelBasertPaMail(postData["Email"]))
                    {
                        _dbcomm.PerformActionOnTilstand(t => t.SetUtloepsDato(null));
                        ctx.Redirect(null);
                        return;
                    }
                    feilNokkel = true;
                }

                var model = new Modell { UtloepsDato = _dbcomm.GetNonPersistableTilstand().GetUtloepsDato(), FeilNokkel = feilNokkel };
                ReturnString(ctx, _lagForm(model));
            }
            catch (Exception e)
            {
                _logMessage("Exception in RegisterServer: " + e + ", " + e.StackTrace);
                Return404(ctx, "Internal error");
            }
        }

        private string _lagForm(Modell model)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var headerReader = new StreamReader(assembly.GetManifestResourceStream("InternalCommunications.Resources.Header.cshtml"));
            string header = headerReader.ReadToEnd();
            // Compiles the header under the name Header.cshtml and discards its output (run with
            // the model 4), so that name is known before the form template runs.
            Engine.Razor.RunCompile(header, "Header.cshtml", typeof(int), 4);
            using var formReader = new StreamReader(assembly.GetManifestResourceStream("InternalCommunications.Resources.RegisterForm.cshtml"));
            string form = formReader.ReadToEnd();
            return Engine.Razor.RunCompile(form, "RegisterForm", typeof(Modell), model);
        }
    }
}
