using System;
using System.Net;
using Common;

namespace InternalCommunications
{
    /// <summary>
    /// Serves this machine's state, rules and settings to the other machines, encrypted with this
    /// machine's hashed password.
    /// </summary>
    public class TilstandServer : SimpleWebServer
    {
        /// <summary>
        /// Joins the three strings; XML cannot hold this character, so it never occurs inside them.
        /// </summary>
        internal const string Skilletegn = "\u0001";

        private readonly IDBCommunication2 _dbcomm;

        public TilstandServer(Action<string> logMessage, string url, IDBCommunication2 dbcomm)
            : base(logMessage, url)
        {
            _dbcomm = dbcomm;
        }

        protected override void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                string passord = _dbcomm.GetNonPersistableSettings().GetHashedPassord();
                if (passord == "" || PassordHashing.SjekkPassord("", passord))
                {
                    ctx.Response.StatusCode = 403;
                    ReturnString(ctx, "Not set for remote control");
                    return;
                }
                string data = _dbcomm.GetNonPersistableTilstand().LagString() + Skilletegn +
                              _dbcomm.GetNonPersistableRegelSett().LagString() + Skilletegn +
                              _dbcomm.GetNonPersistableSettings().LagString();
                ReturnString(ctx, Encryption.EncryptAndEscape(data, passord));
            }
            catch (Exception e)
            {
                _logMessage("Exception in TilstandServer: " + e + ", " + e.StackTrace);
                Return404(ctx, "Internal error");
            }
        }
    }
}
