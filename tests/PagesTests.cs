/*
 * Drives the service's web pages over HTTP through Tjeneste, each test starting its own service on
 * a free port with a temporary database. Pages are fetched and forms posted as field pairs. The
 * tests then check the rendered HTML, status codes, redirect targets and cookies, and read saved
 * changes back from Db. Users are addressed by index in form field names, so after _toBrukere kari
 * is 0 and ola is 1.
 */
using System;
using System.Linq;
using System.Net;
using Common;
using Common.Hjelpefunksjoner;
using Common.Regler;
using Xunit;

namespace TimeBreak.Tests
{
    public class PagesTests
    {
        private static readonly DayOfWeek Idag = DateTime.Now.DayOfWeek;

        /// <summary>
        /// Adds kari and then ola, so their form indexes are 0 and 1. ola also gets a checkmark
        /// rule needing two lekser with 600 bonus seconds, one lekser checkmark, and 1800 seconds
        /// of extra time for today.
        /// </summary>
        private static void _toBrukere(IDBCommunication2 db)
        {
            db.PerformActionOnRegelSett(r =>
            {
                r.LeggTilBruker("kari");
                r.LeggTilBruker("ola");
                var regel = r.LagNyKryssRegel("ola");
                regel.KrevdAntallKryss["lekser"] = 2;
                regel.BonusTidSekunder = 600;
            });
            db.PerformActionOnTilstand(t => { t.LeggTilKryss("ola", "lekser", 1); t.LeggTilEkstratid("ola", DateTime.Now.Date, 1800); });
        }

        [Fact]
        public void Login_asks_for_the_password_refuses_a_wrong_one_and_sets_the_cookie()
        {
            // With passord null no hash is stored, and the front page is expected to say so
            // instead of asking for one.
            Assert.Contains("No password set", new Tjeneste(passord: null).Get("/").Tekst());

            var tjeneste = new Tjeneste(oppsett: _toBrukere);
            Assert.Contains("name=\"Passord\"", tjeneste.Get("/adj").Tekst());
            var feil = tjeneste.Post("/adj", ("Passord", "feil"));
            Assert.Contains("Wrong password", feil.Tekst());

            var riktig = tjeneste.Post("/adj", ("Passord", Tjeneste.Passord));
            Assert.Equal(HttpStatusCode.Found, riktig.StatusCode);
            // Without KeepLoggedIn the login cookie carries no Expires, so it lasts only for the
            // browser session; the KeepLoggedIn post below is expected to add one.
            Assert.DoesNotContain("Expires=", string.Join(";", riktig.Headers.GetValues("Set-Cookie")));
            Assert.Contains("kari", tjeneste.Get("/adj").Tekst());

            // Posting the password to / logs in just as posting it to /adj does.
            var husk = new Tjeneste().Post("/", ("Passord", Tjeneste.Passord), ("KeepLoggedIn", "keep"));
            Assert.Contains("Expires=", string.Join(";", husk.Headers.GetValues("Set-Cookie")));
        }

        [Fact]
        public void Admin_page_serves_the_favicon_without_login_and_redirects_to_the_rules_without_users()
        {
            var tjeneste = new Tjeneste();
            Assert.Equal(HttpStatusCode.OK, tjeneste.Get("/favicon.ico").StatusCode);
            // With no users added, a logged-in visit to / is expected to redirect to the rules
            // page.
            var svar = tjeneste.LoggInn().Get("/");
            Assert.Equal(HttpStatusCode.Found, svar.StatusCode);
            Assert.EndsWith("rules", svar.Headers.Location.ToString());
        }

        [Fact]
        public void Admin_page_shows_each_user_and_saves_the_second_users_times_status_and_checkmarks()
        {
            var tjeneste = new Tjeneste(oppsett: _toBrukere).LoggInn();
            var side = tjeneste.Get("/").Tekst();
            Assert.Contains("kari", side);
            Assert.Contains("ola", side);
            // 1:30:00 is 5400 seconds, which is the 3600 seconds kari is expected to have plus
            // ola's 1800 seconds of extra time.
            Assert.Contains("name=\"normaltid_1\" value=\"1:30:00\"", side);
            Assert.Contains("name=\"antallkryss_1_0\" value=\"1\"", side);
            Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), side);
            Assert.Contains("<option value=\"Regular\" selected=\"selected\">", side);
            // Posting b alone only selects ola, whose section is then rendered with the selected
            // class and carries b as a hidden field.
            Assert.Matches("class=\"selected\">\\s*<input type=\"hidden\" name=\"b\" value=\"1\"", tjeneste.Post("/", ("b", "1")).Tekst());

            var lagre = tjeneste.Post("/", ("b", "1"), ("normaltid_1", "0:45:00"), ("bonustid_1", "0:10"),
                ("status_1", "Blocked"), ("antallkryss_1_0", "4"), ("a", "Save"));
            Assert.Equal(HttpStatusCode.Found, lagre.StatusCode);
            var tilstand = tjeneste.Db.GetNonPersistableTilstand();
            var regler = tjeneste.Db.GetNonPersistableRegelSett();
            // 0:45:00 becomes 2700 seconds and 0:10 becomes 600 bonus seconds, while kari, who was
            // not selected, keeps 3600.
            Assert.Equal(2700, tilstand.TilgjengligNormalTidIDag(regler, "ola"), 0);
            Assert.Equal(600, tilstand.TilgjengeligBonusTid("ola"));
            Assert.Equal(4, tilstand.AntallKryss("ola", "lekser"));
            Assert.Equal(BrukerStatus.Blocked, regler.GetStatus("ola"));
            Assert.Equal(3600, tilstand.TilgjengligNormalTidIDag(regler, "kari"), 0);

            // An unreadable normal time is expected to leave ola at the 2700 seconds stored by the
            // previous save.
            tjeneste.Post("/", ("b", "1"), ("normaltid_1", "lang tid"), ("bonustid_1", "0:10:00"),
                ("status_1", "Blocked"), ("antallkryss_1_0", "4"), ("a", "Save"));
            Assert.Equal(2700, tilstand.TilgjengligNormalTidIDag(regler, "ola"), 0);
        }

        [Fact]
        public void Adjustments_add_subtract_and_delete_a_dates_extra_time()
        {
            var tjeneste = new Tjeneste(oppsett: _toBrukere).LoggInn();
            var dato = DateTime.Now.Date.AddDays(2);
            var datoTekst = dato.ToString("yyyy-MM-dd");
            // Read again on each call, so each assertion sees the database after the latest post.
            Func<double> ekstratid = () => tjeneste.Db.GetNonPersistableTilstand().TilgjengeligEkstratidSekunder("kari", dato);
            // An unreadable time for ola re-renders the page with ola selected instead of
            // redirecting.
            var olaValgt = tjeneste.Post("/adj", ("b", "1"), ("datoFormatert", datoTekst), ("funksjon", "add"), ("tid_1", "mye"), ("a", "LeggTilEkstraTid"));
            Assert.Matches("class=\"selected\">\\s*<h2>ola</h2>", olaValgt.Tekst());

            Assert.Equal(HttpStatusCode.Found, tjeneste.Post("/adj", ("b", "0"), ("datoFormatert", datoTekst), ("funksjon", "add"), ("tid_0", "1:30"), ("a", "LeggTilEkstraTid")).StatusCode);
            // 1:30 read as hours and minutes gives 5400 seconds; subtracting 0:30 below leaves
            // 3600.
            Assert.Equal(5400, ekstratid());
            Assert.Contains(datoTekst, tjeneste.Get("/adj").Tekst());

            tjeneste.Post("/adj", ("b", "0"), ("datoFormatert", datoTekst), ("funksjon", "subtract"), ("tid_0", "0:30"), ("a", "LeggTilEkstraTid"));
            Assert.Equal(3600, ekstratid());

            var feil = tjeneste.Post("/adj", ("b", "0"), ("datoFormatert", datoTekst), ("funksjon", "add"), ("tid_0", "mye"), ("a", "LeggTilEkstraTid"));
            Assert.Equal(HttpStatusCode.OK, feil.StatusCode);
            Assert.Contains("name=\"tid_0\"", feil.Tekst());
            Assert.Equal(3600, ekstratid());

            tjeneste.Post("/adj", ("b", "0"), ("datoFormatert", datoTekst), ("a", "SlettEkstratid"));
            Assert.Equal(0, ekstratid());
        }

        [Fact]
        public void Docs_serve_the_overview_and_404_for_an_unknown_page()
        {
            var tjeneste = new Tjeneste();
            var side = tjeneste.Get("/docs/Overview.html");
            Assert.Equal(HttpStatusCode.OK, side.StatusCode);
            Assert.Contains("<h1>TimeBreak</h1>", side.Tekst());
            Assert.Equal(HttpStatusCode.NotFound, tjeneste.Get("/docs/Nope.html").StatusCode);
        }

        [Fact]
        public void Logout_clears_the_cookie_and_goes_to_the_page_asked_for()
        {
            var tjeneste = new Tjeneste(oppsett: _toBrukere).LoggInn();
            Assert.Contains("Log out", tjeneste.Get("/adj").Tekst());

            // The page query parameter picks where the redirect goes once the cookie is cleared.
            var ut = tjeneste.Get("/logout?page=/adj");
            Assert.Equal(HttpStatusCode.Found, ut.StatusCode);
            Assert.EndsWith("/adj", ut.Headers.Location.ToString());
            Assert.Contains("name=\"Passord\"", tjeneste.Get("/adj").Tekst());
        }
    }
}
