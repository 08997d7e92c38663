/*
 * Tests how a tracker charges a user's daily time on each tick and reacts when it runs out, then
 * how a web endpoint reports that user's status. Each TrackingTests case gets a fresh database and
 * tracker. Rules and state are changed through the database's action methods, and each tick reads
 * a rule snapshot and writes into the state. Reactions are recorded as strings in a list, so tests
 * can check them in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Common.Regler;
using TidsTracking;
using Xunit;

namespace TimeBreak.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Taken once per test class load; the allowance is set for this weekday, so a run that
        /// crosses midnight could see a different day.
        /// </summary>
        private static readonly DayOfWeek Idag = DateTime.Now.DayOfWeek;
        private readonly IDBCommunication2 _db = TestDb.New();
        private readonly TidsTracker _tracker = new TidsTracker();
        private readonly List<string> _hendelser = new List<string>();

        public TrackingTests()
        {
            // A 12-second allowance with 5-second ticks makes the cap fall inside the third tick:
            // 5, 10, then 15 capped to 12.
            _db.PerformActionOnRegelSett(r => { r.LeggTilBruker("kari"); r.SettNormaltidSekunder("kari", Idag, 12); });
            // The tracker gets "Kari" while the rules use "kari", so these tests rely on the user
            // being matched regardless of case.
            _tracker.ByttBruker("Kari");
        }

        /// <summary>One tick, as TidsKontroller's timer runs it.</summary>
        private void _tikk(double sekunder = 5)
        {
            var regler = _db.GetNonPersistableRegelSett();
            // Both callbacks only record which reaction fired and for whom, so the tests can
            // compare the exact sequence.
            _db.PerformActionOnTilstand(t => _tracker.TrackTid(sekunder, t, regler, b => _hendelser.Add("logoff " + b), b => _hendelser.Add("lock " + b)));
        }

        private double _brukt => _db.GetNonPersistableTilstand().BruktTidIDagSekunder("kari");

        [Theory]
        [InlineData(OppbruktTidReaksjon.LoggAv, "logoff Kari")]
        [InlineData(OppbruktTidReaksjon.LockSession, "lock Kari")]
        public void Each_tick_charges_the_time_and_the_rule_reacts_when_it_is_used_up(OppbruktTidReaksjon reaksjon, string forventet)
        {
            _db.PerformActionOnRegelSett(r => r.SettHandlingVedOppbruktTid("kari", reaksjon));
            _tikk();
            Assert.Equal(5, _brukt);
            _tikk();
            _tikk();
            Assert.Equal(12, _brukt);
            Assert.Empty(_hendelser);

            // The reaction fires on the tick after the cap is reached, not on the tick that
            // reaches it, and charging stays at 12.
            _tikk();
            Assert.Equal(new[] { forventet }, _hendelser);
            Assert.Equal(12, _brukt);
        }

        [Fact]
        public void Blocked_is_logged_off_at_once_while_unlimited_nobody_and_an_expired_product_are_not_tracked()
        {
            _db.PerformActionOnRegelSett(r => r.SettStatus("kari", BrukerStatus.Unlimited));
            // Even a 100-second tick charges nothing to an unlimited user.
            _tikk(100);
            Assert.Equal(0, _brukt);

            _db.PerformActionOnRegelSett(r => r.SettStatus("kari", BrukerStatus.Blocked));
            // A blocked user is logged off on the first tick without any time being charged.
            _tikk();
            Assert.Equal(new[] { "logoff Kari" }, _hendelser);
            Assert.Equal(0, _brukt);

            _db.PerformActionOnRegelSett(r => r.SettStatus("kari", BrukerStatus.Regular));
            // A product that expired yesterday stops all tracking, even for a regular user.
            _db.PerformActionOnTilstand(t => t.SetUtloepsDato(DateTime.Now.AddDays(-1)));
            _tikk();
            Assert.Equal(0, _brukt);

            _db.PerformActionOnTilstand(t => t.SetUtloepsDato(null));
            _tracker.ByttBruker(null);
            _tikk();
            Assert.Equal(0, _brukt);
            // Single confirms that neither the expired product nor the absent user added a
            // reaction after the blocked logoff.
            Assert.Single(_hendelser);
        }
    }

    public class UserStatusTests
    {
        private static string _status(Tjeneste tjeneste, string bruker)
        {
            var svar = tjeneste.Get("/bruker/?bruker=" + bruker).Tekst();
            // Status lines come back Base64-encoded, while refusal reasons are plain text that
            // fails to decode, so the fallback returns them unchanged.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(svar)); }
            catch (FormatException) { return svar; }
        }

        [Fact]
        public void The_logged_on_user_gets_the_base64_lines_and_other_users_a_reason()
        {
            var tjeneste = new Tjeneste(oppsett: db =>
            {
                db.PerformActionOnRegelSett(r =>
                {
                    r.LeggTilBruker("kari");
                    r.LeggTilBruker("ola");
                    r.LeggTilBruker("mor");
                    r.SettStatus("mor", BrukerStatus.Unlimited);
                    r.SettNormaltidSekunder("kari", DateTime.Now.DayOfWeek, 200);
                    var regel = r.LagNyKryssRegel("kari");
                    // One of four required ticks is recorded below, giving 1 / 4 = 0.25 fulfilment
                    // and no bonus yet.
                    regel.KrevdAntallKryss["lekser"] = 4;
                    regel.BonusTidSekunder = 600;
                });
                db.PerformActionOnTilstand(t => t.LeggTilKryss("kari", "lekser", 1));
            });
            tjeneste.Kontroller.ByttBruker("kari");

            var linjer = _status(tjeneste, "kari").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Normaltid: 200", linjer[0]);
            Assert.Equal("Bonustid: 0", linjer[1]);
            Assert.Equal("Kryss: lekser:1 ", linjer[2]);
            Assert.Equal("Oppfyllelsesgrad: 0.25", linjer[3]);
            Assert.Equal("Advarsel: Five minutes remaining!. Lyd: Fanfare", linjer[4]);
            // The decoded text is expected to end with a newline, which is why the split leaves an
            // empty last element.
            Assert.EndsWith(Environment.NewLine, _status(tjeneste, "kari"));

            Assert.Equal("User not logged in", _status(tjeneste, "ola"));
            Assert.Equal("No such user", _status(tjeneste, "per"));
            tjeneste.Kontroller.ByttBruker("mor");
            Assert.Equal("User not limited", _status(tjeneste, "mor"));
            // Mor is unlimited, yet the expired date changes the answer, so expiry is reported
            // ahead of the unlimited status.
            tjeneste.Db.PerformActionOnTilstand(t => t.SetUtloepsDato(DateTime.Now.AddDays(-1)));
            Assert.Equal("Product expired", _status(tjeneste, "mor"));
        }
    }
}
