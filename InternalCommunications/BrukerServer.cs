/*
 * Answers a status query for one user with a Base64-encoded UTF-8 block of five text lines: normal
 * time left today, bonus time, ticks per category, fulfilment degree and at most one new warning.
 * HandleRequest reads fresh state and rules on every request, rejects the query with a plain-text
 * reason when a check fails, and otherwise asks the private helpers for one line each. Warnings
 * already shown are kept in a list shared across requests under a lock, and it is emptied whenever
 * the time tracker reports a user switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net;
using TidsTracking;
using Common;
using Common.Hjelpefunksjoner;
using Common.Regler;
using Common.Bokholderi;

namespace InternalCommunications
{
    public class BrukerServer : SimpleWebServer
    {
        string _url;
        IDBCommunication2 _dbcomm;
        ITidsTracker _tracker;
        List<AdvarselInfo> _alleredeVisteAdvarslerDenneSesjonen = new List<AdvarselInfo>();
        object _lock = new object();

        public BrukerServer(Action<string> logMessage, string url, IDBCommunication2 dbcomm, ITidsTracker tracker)
            : base(logMessage, url)
        {
            _url = url;
            _dbcomm = dbcomm;
            _tracker = tracker;
            // Subscribing here ties the shown-warnings list to the tracker's session, so a newly
            // logged-in user starts with no warning marked as shown.
            tracker.ByttetBruker += tracker_ByttetBruker;
        }

        void tracker_ByttetBruker(object sender, EventArgs e)
        {
            lock (_lock)
            {
                _alleredeVisteAdvarslerDenneSesjonen.Clear();
            }
        }

        protected override void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                ITilstand tilstand = _dbcomm.GetNonPersistableTilstand();
                IRegelSett regelsett = _dbcomm.GetNonPersistableRegelSett();
                string bruker = ctx.Request.QueryString["bruker"];
                DateTime? utloepsDato = tilstand.GetUtloepsDato();
                // The checks run in a fixed order and the first failure wins: an expired product
                // answers the same for every user, and an unknown user is reported before the
                // logged-in check.
                if (utloepsDato.HasValue && utloepsDato.Value < DateTime.Now)
                {
                    ReturnString(ctx, "Product expired");
                    return;
                }
                if (!regelsett.Brukere.Contains(bruker))
                {
                    ReturnString(ctx, "No such user");
                    return;
                }
                if (!bruker.Equals(_tracker.CurrentUser, StringComparison.InvariantCultureIgnoreCase))
                {
                    ReturnString(ctx, "User not logged in");
                    return;
                }
                if (regelsett.GetStatus(bruker) == BrukerStatus.Unlimited)
                {
                    ReturnString(ctx, "User not limited");
                    return;
                }
                // Each helper gives one line; an empty helper still leaves its line break, so the
                // decoded text keeps five lines, with an empty fourth or fifth line when there are
                // no categories or no new warning.
                string data = _hentNormaltid(tilstand, regelsett, bruker) + Environment.NewLine +
                    _hentBonustid(tilstand, regelsett, bruker) + Environment.NewLine +
                    _hentKryss(tilstand, regelsett, bruker) + Environment.NewLine +
                    _hentOppfyllelsesGrad(tilstand, regelsett, bruker) + Environment.NewLine +
                    _hentAdvarsler(tilstand, regelsett, bruker);
                var bytes = Encoding.UTF8.GetBytes(data);
                var base64 = Convert.ToBase64String(bytes);
                ReturnString(ctx, base64);
            }
            catch (UkjentBrukerException)
            {
                // A UkjentBrukerException thrown by any helper gets the same reply as the
                // membership check above.
                ReturnString(ctx, "No such user");
            }
            catch (Exception e)
            {
                _logMessage("Exception in BrukerServer: " + e + ", " + e.StackTrace);
                Return404(ctx, "Internal error");
            }
        }

        private string _hentNormaltid(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            double normaltid = TilstandExtensions.TilgjengligNormalTidIDag(tilstand, regelsett, bruker);
            // Invariant culture gives a dot as decimal separator whatever the machine's locale, so
            // 12.5 prints as "Normaltid: 12.5".
            return string.Format(CultureInfo.InvariantCulture, "Normaltid: {0}", normaltid);
        }

        private string _hentBonustid(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            double bonustid = TilstandExtensions.TilgjengeligBonusTid(tilstand, bruker);
            return string.Format(CultureInfo.InvariantCulture, "Bonustid: {0}", bonustid);
        }

        private string _hentKryss(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            var kategorier = regelsett.TilgjengeligeKategorier(bruker);
            // Each entry ends with a space before the separator: categories A with 2 ticks and B
            // with 0 give "Kryss: A:2 , B:0 ".
            return "Kryss: " + string.Join(", ", kategorier.Select(
                k => string.Format(CultureInfo.InvariantCulture, "{0}:{1} ", k, tilstand.AntallKryss(bruker, k))));
        }

        private string _hentOppfyllelsesGrad(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            var kategorier = regelsett.TilgjengeligeKategorier(bruker);
            if (kategorier.Any())
                return string.Format(CultureInfo.InvariantCulture, "Oppfyllelsesgrad: {0}", TilstandExtensions.MaxOppfyllelsesGradBonusRegel(tilstand, regelsett, bruker));
            else return "";
        }

        private string _hentAdvarsler(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            double totaltTidIgjen = TilstandExtensions.TotaltTillattTidSomKanBrukesNaa(tilstand, regelsett, bruker);
            var advarsler = regelsett.Advarsler(bruker);
            // Both filters are deferred LINQ queries, so the shown-list check runs again each time
            // the sequence is enumerated below.
            advarsler = _fjernAlleredeVisteAdvarsler(advarsler);
            // Example: thresholds 600, 300 and 60 with 250 seconds left leave 600 and 300; 300 is
            // returned and both are recorded, so when 50 seconds remain only 60 is new.
            advarsler = _fjernUaktuelleAdvarsler(advarsler, totaltTidIgjen);
            var sisteAdvarsel = _finnSisteAdvarsel(advarsler);
            if (sisteAdvarsel == null) return "";
            lock (_lock)
            {
                // Every warning still in the sequence is marked shown, not only the returned one,
                // so larger thresholds already passed are not reported later.
                _alleredeVisteAdvarslerDenneSesjonen.AddRange(advarsler);
            }
            return "Advarsel: " + sisteAdvarsel.AdvarselTekst + ". Lyd: " + sisteAdvarsel.AdvarselLyd;
        }

        private AdvarselInfo _finnSisteAdvarsel(IEnumerable<AdvarselInfo> advarsler)
        {
            if (!advarsler.Any()) return null;
            double minsteGrense = advarsler.Min(adv => adv.SekunderIgjen);
            // The warning with the fewest seconds left lies nearest the current time; on a tie the
            // first in sequence order wins.
            return advarsler.First(adv => adv.SekunderIgjen == minsteGrense);
        }

        private IEnumerable<AdvarselInfo> _fjernUaktuelleAdvarsler(
            IEnumerable<AdvarselInfo> advarsler, double sekunderIgjen)
        {
            lock (_lock)
            {
                // Shown entries whose threshold is below the remaining time are forgotten, so if
                // remaining time grows past a threshold again, that warning can be shown once
                // more.
                _alleredeVisteAdvarslerDenneSesjonen.RemoveAll(info => info.SekunderIgjen < sekunderIgjen);
            }
            return advarsler.Where(adv => adv.SekunderIgjen >= sekunderIgjen);
        }

        private IEnumerable<AdvarselInfo> _fjernAlleredeVisteAdvarsler(IEnumerable<AdvarselInfo> advarsler)
        {
            return advarsler.Where(adv => !_alleredeVisteAdvarslerDenneSesjonen.Contains(adv));
        }
    }
}
