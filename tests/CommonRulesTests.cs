/*
 * Exercises the rule and state classes through TestDb. The tests cover spending normal and bonus
 * time, allowed hours and their merging, bonus time capped by allowed hours, reading users during
 * concurrent adds, merging state, rules and settings from another database, and a round trip
 * through an SQLite file. _medBruker gives each test a fresh database with one user whose normal
 * time for today is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Hjelpefunksjoner;
using Common.Regler;
using Xunit;

namespace TimeBreak.Tests
{
    public class CommonRulesTests
    {
        /// <summary>
        /// Today's weekday, so the rules set in each test apply to the day the test runs on.
        /// </summary>
        private static readonly DayOfWeek Idag = DateTime.Now.DayOfWeek;

        private static IDBCommunication2 _medBruker(double normaltid)
        {
            var db = TestDb.New();
            db.PerformActionOnRegelSett(r =>
            {
                r.LeggTilBruker("kari");
                r.SettNormaltidSekunder("kari", Idag, normaltid);
            });
            return db;
        }

        [Fact]
        public void Spending_takes_normal_time_first_then_trades_checkmarks_for_bonus_time()
        {
            var db = _medBruker(60);
            db.PerformActionOnRegelSett(r =>
            {
                var regel = r.LagNyKryssRegel("kari");
                regel.KrevdAntallKryss["lekser"] = 2;
                regel.BonusTidSekunder = 120;
            });
            db.PerformActionOnTilstand(t => t.LeggTilKryss("kari", "lekser", 2));
            var regler = db.GetNonPersistableRegelSett();

            // Worked numbers: there are 60 s of normal time, and 2 lekser checkmarks buy 120 s of
            // bonus. Spending 100 s uses all 60 normal seconds, then trades both checkmarks for
            // 120 bonus seconds and uses 40 of them, leaving 80.
            db.PerformActionOnTilstand(t => t.RegistrerTidsbruk(regler, "kari", 100));
            var tilstand = db.GetNonPersistableTilstand();
            Assert.Equal(0, tilstand.TilgjengligNormalTidIDag(regler, "kari"));
            Assert.Equal(80, tilstand.TilgjengeligBonusTid("kari"));
            Assert.Equal(0, tilstand.AntallKryss("kari", "lekser"));
            Assert.True(tilstand.TillattVidereBruk(regler, "kari"));

            // More than is available: only what is there is booked.
            db.PerformActionOnTilstand(t => t.RegistrerTidsbruk(regler, "kari", 500));
            // With 80 bonus seconds left, booking 500 leaves none. tilstand was fetched before
            // this change, so the test expects it to show later updates.
            Assert.Equal(0, tilstand.TilgjengeligBonusTid("kari"));
            Assert.False(tilstand.TillattVidereBruk(regler, "kari"));
        }

        [Fact]
        public void Outside_the_allowed_hours_no_normal_time_is_spent()
        {
            var db = _medBruker(600);
            db.PerformActionOnRegelSett(r => r.SettTillattTid("kari", Idag, Enumerable.Empty<Tuple<TimeSpan, TimeSpan>>()));
            var regler = db.GetNonPersistableRegelSett();

            // An empty list means no allowed interval today, so the 30 s are not booked as normal
            // time.
            db.PerformActionOnTilstand(t => t.RegistrerTidsbruk(regler, "kari", 30));

            Assert.Equal(0, db.GetNonPersistableTilstand().BruktTidIDagSekunder("kari"));
            Assert.False(db.GetNonPersistableTilstand().TillattVidereBruk(regler, "kari"));
            Assert.Equal("Never", regler.HentTillatteTiderString("kari", Idag, "HH:mm"));
        }

        [Fact]
        public void Allowed_intervals_merge_and_a_window_to_midnight_carries_into_the_next_day()
        {
            var db = _medBruker(600);
            var imorgen = (DayOfWeek)(((int)Idag + 1) % 7);
            db.PerformActionOnRegelSett(r =>
            {
                r.SettTillattTid("kari", Idag, new[] { Tuple.Create(TimeSpan.FromHours(9), TimeSpan.FromHours(12)), Tuple.Create(TimeSpan.FromHours(8), TimeSpan.FromHours(10)) });
                r.SettTillattTid("kari", imorgen, new[] { Tuple.Create(TimeSpan.Zero, TimeSpan.FromHours(2)) });
            });
            var regler = db.GetNonPersistableRegelSett();
            // The intervals 9-12 and 8-10 overlap and merge into one 8-12 interval.
            Assert.Equal("08:00 - 12:00", regler.HentTillatteTiderString("kari", Idag, "HH:mm"));

            db.PerformActionOnRegelSett(r => r.SettTillattTid("kari", Idag, new[] { Tuple.Create(TimeSpan.Zero, TimeSpan.FromHours(24)) }));
            var forventet = (TimeSpan.FromHours(24) - DateTime.Now.TimeOfDay).TotalSeconds + 7200;
            // Worked value: at 20:00, the 0-24 window leaves 4 h (14400 s) today, and tomorrow's
            // 0-2 window joins it at midnight with 7200 s more, 21600 s in all. The 5 s margin
            // absorbs the clock moving between computing and asserting. regler was read before the
            // change.
            Assert.InRange(regler.SekunderIgjenAvTillattTid("kari"), forventet - 5, forventet + 5);
        }

        [Fact]
        public void Bonus_time_limited_to_the_allowed_hours_is_capped_by_what_is_left_of_them()
        {
            var db = _medBruker(600);
            db.PerformActionOnRegelSett(r =>
            {
                r.SettTillattTid("kari", Idag, new[] { Tuple.Create(TimeSpan.Zero, TimeSpan.FromHours(24)) });
                r.SettTillattTid("kari", (DayOfWeek)(((int)Idag + 1) % 7), Enumerable.Empty<Tuple<TimeSpan, TimeSpan>>());
                r.SettTillattTidBonusTidBareTilTillatteTider("kari", true);
            });
            // This is two days of bonus seconds, more than can be used before the allowed hours
            // end at midnight, since tomorrow has none.
            db.PerformActionOnTilstand(t => t.VeksleInnKryss("kari", new Dictionary<string, int>(), 2 * 86400));

            var igjenAvDagen = (TimeSpan.FromHours(24) - DateTime.Now.TimeOfDay).TotalSeconds;
            Assert.InRange(db.GetNonPersistableTilstand().TotaltTillattTidSomKanBrukesNaa(db.GetNonPersistableRegelSett(), "kari"), igjenAvDagen - 5, igjenAvDagen + 5);
        }

        [Fact]
        public void The_user_list_can_be_read_while_another_thread_adds_users()
        {
            var db = _medBruker(600);
            var regler = db.GetNonPersistableRegelSett();
            var legger = Task.Run(() => { for (int i = 0; i < 10; i++) db.PerformActionOnRegelSett(r => { for (int j = 0; j < 50; j++) r.LeggTilBruker($"bruker{i}_{j}"); }); });
            // Reads the user list repeatedly while the writer runs. "per" is never added, so the
            // assertion passes unless enumerating the list throws.
            while (!legger.IsCompleted)
                Assert.DoesNotContain("per", regler.Brukere);
            // Wait rethrows any exception from the writer task.
            legger.Wait();
        }

        [Fact]
        public void State_rules_and_settings_merge_from_another_machine()
        {
            var a = _medBruker(3600);
            var b = _medBruker(3600);
            a.PerformActionOnTilstand(t => { t.RegistrerBrukAvNormaltid("kari", 100); t.LeggTilEkstratid("kari", DateTime.Now.Date, 60); });
            b.PerformActionOnTilstand(t => { t.RegistrerBrukAvNormaltid("kari", 300); t.LeggTilEkstratid("kari", DateTime.Now.Date, 30); t.SetUtloepsDato(null); });
            b.PerformActionOnRegelSett(r => { r.LeggTilBruker("ola"); r.SettNormaltidSekunder("kari", Idag, 1200); });
            b.PerformActionOnSettings(s => s.SettOtherHosts(new[] { new Common.Settings.Host("maskin-b", 8888, Common.Settings.HostStatus.Unknown) }));

            a.PerformActionOnTilstand(t => t.OppdaterFraString(b.GetNonPersistableTilstand().LagString()));
            a.PerformActionOnRegelSett(r => r.OppdaterFraString(b.GetNonPersistableRegelSett().LagString()));
            a.PerformActionOnSettings(s => s.OppdaterFraString(b.GetNonPersistableSettings().LagString()));

            var tilstand = a.GetNonPersistableTilstand();
            // b used 300 s and a used 100 s; the merge gives 300, not the sum 400.
            Assert.Equal(300, tilstand.BruktTidIDagSekunder("kari"));
            // Extra time adds up: 60 + 30 = 90.
            Assert.Equal(90, tilstand.TilgjengeligEkstratidSekunder("kari", DateTime.Now.Date));
            // b cleared its expiry date, and the merge carries that null over.
            Assert.Null(tilstand.GetUtloepsDato());
            var regler = a.GetNonPersistableRegelSett();
            Assert.Equal(new[] { "kari", "ola" }, regler.Brukere.OrderBy(n => n));
            Assert.Equal(1200, regler.NormaltidSekunder("kari", Idag));
            Assert.Contains(a.GetNonPersistableSettings().GetOtherHosts(), h => h.Hostname == "maskin-b");
        }

        [Fact]
        public void What_is_stored_through_SQLiteCommunication2_reads_back_from_the_file()
        {
            var path = TestDb.NewPath();
            var db = new SQLiteCommunication2(path);
            db.PerformActionOnRegelSett(r => { r.LeggTilBruker("kari"); r.SettStatus("kari", BrukerStatus.Blocked); });
            db.PerformActionOnTilstand(t => t.LeggTilKryss("kari", "lekser", 3));
            db.PerformActionOnSettings(s => s.SettHashedPassord("hash"));

            // A second instance on the same path reads only what was written to the file.
            var lest = new SQLiteCommunication2(path);
            Assert.Equal(BrukerStatus.Blocked, lest.GetNonPersistableRegelSett().GetStatus("kari"));
            Assert.Equal(3, lest.GetNonPersistableTilstand().AntallKryss("kari", "lekser"));
            Assert.Equal("hash", lest.GetNonPersistableSettings().GetHashedPassord());
            // A user who was never added is an error, not an empty status.
            Assert.Throws<UkjentBrukerException>(() => lest.GetNonPersistableRegelSett().GetStatus("ola"));
        }
    }
}
