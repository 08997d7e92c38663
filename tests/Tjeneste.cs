using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Common;
using TidsKontrollMainFunctions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeBreak.Tests
{
    /// <summary>
    /// The service's servers joined by TidsKontroller on a free local port and a temporary
    /// database, which is also the service's own (DBCommunicationsSingleton).
    /// </summary>
    class Tjeneste : Nettleser
    {
        public readonly IDBCommunication2 Db = TestDb.New();
        public readonly TidsKontroller Kontroller;

        static Tjeneste()
        {
            // FormsAuthentication takes the application's virtual path from here under Mono.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        public Tjeneste(string passord = Passord, Action<IDBCommunication2> oppsett = null, TimeSpan? klientIntervall = null)
            : base(LedigPort())
        {
            if (passord != null)
                Db.PerformActionOnSettings(s => s.SettHashedPassord(PassordHashing.LagHash(passord)));
            oppsett?.Invoke(Db);
            DBCommunicationsSingleton.DbComm = Db;
            // Ticks are left to TrackingTests: here they come an hour apart.
            Kontroller = new TidsKontroller(Db, 3600000, Port, klientIntervall ?? TimeSpan.FromHours(1), TimeSpan.FromSeconds(2),
                bruker => { }, bruker => { }, melding => { });
        }

        public static int LedigPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public new Tjeneste LoggInn() => (Tjeneste)base.LoggInn();
    }

    /// <summary>A browser on the service at a local port: it keeps cookies and follows no redirects.</summary>
    class Nettleser
    {
        public const string Passord = "hemmelig";
        public readonly int Port;
        private readonly HttpClient _klient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        public Nettleser(int port)
        {
            Port = port;
        }

        public HttpResponseMessage Get(string sti) => _send(new HttpRequestMessage(HttpMethod.Get, Url(sti)));

        public HttpResponseMessage Post(string sti, params (string, string)[] felt) =>
            Post(sti, felt.ToDictionary(f => f.Item1, f => f.Item2));

        public HttpResponseMessage Post(string sti, IDictionary<string, string> felt) =>
            _send(new HttpRequestMessage(HttpMethod.Post, Url(sti)) { Content = new FormUrlEncodedContent(felt) });

        /// <summary>Keeps each cookie by name, as a browser does for these pages (all under "/").</summary>
        private HttpResponseMessage _send(HttpRequestMessage melding)
        {
            if (_cookies.Any())
                melding.Headers.Add("Cookie", string.Join("; ", _cookies.Select(c => c.Key + "=" + c.Value)));
            var svar = _klient.SendAsync(melding).Result;
            if (svar.Headers.TryGetValues("Set-Cookie", out var satt))
                foreach (var cookie in satt.SelectMany(c => c.Split(',')).Select(c => c.Split(';')[0].Split(new[] { '=' }, 2)).Where(c => c.Length == 2))
                    _cookies[cookie[0].Trim()] = cookie[1];
            return svar;
        }

        /// <summary>
        /// Presses a button in the page's form number skjemaNr, as a browser posts it: the form's
        /// inputs and the selected options, with the given changes, and the button itself.
        /// </summary>
        public HttpResponseMessage Trykk(string side, string sti, int skjemaNr, string knapp, params (string, string)[] endringer)
        {
            var skjema = Regex.Matches(side, "<form.*?</form>", RegexOptions.Singleline)[skjemaNr].Value;
            var felt = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(skjema, "<input ([^>]*)>"))
            {
                var navn = _attributt(input.Value, "name");
                if (navn != null && _attributt(input.Value, "type") != "submit")
                    felt[navn] = _attributt(input.Value, "value") ?? "";
            }
            foreach (Match select in Regex.Matches(skjema, "<select name=\"([^\"]*)\">(.*?)</select>", RegexOptions.Singleline))
            {
                var valg = Regex.Matches(select.Groups[2].Value, "<option value=\"([^\"]*)\"( selected)?").Cast<Match>();
                var valgt = valg.FirstOrDefault(o => o.Groups[2].Success) ?? valg.FirstOrDefault();
                if (valgt != null)
                    felt[select.Groups[1].Value] = WebUtility.HtmlDecode(valgt.Groups[1].Value);
            }
            foreach (var (navn, verdi) in endringer)
                felt[navn] = verdi;
            felt[knapp] = "x";
            return Post(sti, felt);
        }

        private static string _attributt(string tag, string navn)
        {
            var m = Regex.Match(tag, "\\b" + navn + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public string Url(string sti) => "http://localhost:" + Port + sti;

        public Nettleser LoggInn()
        {
            var svar = Post("/", ("Passord", Passord));
            Assert.Equal(HttpStatusCode.Found, svar.StatusCode);
            return this;
        }
    }

    static class SvarExtensions
    {
        public static string Tekst(this HttpResponseMessage svar) => svar.Content.ReadAsStringAsync().Result;
    }
}
