/*
 * Exercises the rules page by pressing its buttons the way a browser would. Trykk takes the last
 * rendered HTML, picks a form by index, copies its inputs and selected options, applies the given
 * field changes and posts with the button's name. Each change is then checked either in the stored
 * rule set, read through Regler, or in the re-rendered page, where rejected values come back with
 * class error. Field names carry the user's index and, for per-day fields, the DayOfWeek name, as
 * in tid_0_Monday for user 0's Monday time.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Common;
using Common.Regler;
using Xunit;

namespace TimeBreak.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Starts a logged-in service whose rule set holds the given users in that order, so the
        /// first one is user 0 in the forms.
        /// </summary>
        private static Tjeneste _medBrukere(params string[] brukere) =>
            new Tjeneste(oppsett: db => db.PerformActionOnRegelSett(r => { foreach (var b in brukere) r.LeggTilBruker(b); })).LoggInn();

        private static IRegelSett Regler(Tjeneste t) => t.Db.GetNonPersistableRegelSett();


        [Fact]
        public void Users_are_added_typed_or_chosen_from_the_local_accounts_and_one_is_needed()
        {
            var tjeneste = new Tjeneste().LoggInn();
            var side = tjeneste.Get("/rules").Tekst();
            tjeneste.Trykk(side, "/rules", 0, "LeggTilBruker", ("text", "kari"));
            Assert.Equal(new[] { "kari" }, Regler(tjeneste).Brukere);

            side = tjeneste.Get("/rules").Tekst();
            // Takes the first local account the page offers other than __none__, falling back to
            // elev when it lists none, and posts it through the selected field instead of the text
            // box.
            var konto = Regex.Matches(side, "<option value=\"([^\"]*)\">").Cast<Match>().Select(m => m.Groups[1].Value).FirstOrDefault(v => v != "__none__") ?? "elev";
            tjeneste.Trykk(side, "/rules", 0, "LeggTilBruker", ("selected", konto));
            Assert.Contains(konto, Regler(tjeneste).Brukere);

            // Pressing the button with only the page's default fields is refused, and the user
            // count stays at two.
            var svar = tjeneste.Trykk(side, "/rules", 0, "LeggTilBruker").Tekst();
            Assert.Contains("Type a user name or choose an account", svar);
            Assert.Equal(2, Regler(tjeneste).Brukere.Count());
        }

        [Fact]
        public void Saving_stores_the_normal_time_and_intervals_and_marks_bad_values_without_storing()
        {
            var tjeneste = _medBrukere("kari");
            // A day's interval fields exist only after its editor is opened, so Monday's editor is
            // opened before they are filled.
            var editor = tjeneste.Trykk(tjeneste.Get("/rules").Tekst(), "/rules", 1, "knapp_vis_rediger_intervaller_0_Monday").Tekst();

            // 2:00 is stored as 7200 seconds and 8:00 to 12:00 as a single interval; Tuesday keeps
            // the 3600 seconds it started with.
            tjeneste.Trykk(editor, "/rules", 1, "a", ("tid_0_Monday", "2:00"), ("tillat_tid_fra_0_Monday_0", "8:00"), ("tillat_tid_til_0_Monday_0", "12:00"));
            Assert.Equal(7200, Regler(tjeneste).NormaltidSekunder("kari", DayOfWeek.Monday));
            Assert.Equal(new[] { Tuple.Create(TimeSpan.FromHours(8), TimeSpan.FromHours(12)) }, Regler(tjeneste).HentTillatteTider("kari", DayOfWeek.Monday));
            Assert.Equal(3600, Regler(tjeneste).NormaltidSekunder("kari", DayOfWeek.Tuesday));

            var side = tjeneste.Get("/rules").Tekst();
            var feil = tjeneste.Trykk(side, "/rules", 1, "a", ("tid_0_Monday", "25:99")).Tekst();
            Assert.Matches("name=\"tid_0_Monday\" value=\"25:99\" class=\"error\"", feil);
            // A backwards interval fails the whole save: Tuesday's 3:00 in the same post is not
            // stored either, so the two days keep 7200 and 3600.
            var baklengs = tjeneste.Trykk(side, "/rules", 1, "a", ("tid_0_Tuesday", "3:00"), ("tillat_tid_fra_0_Monday_0", "12:00"), ("tillat_tid_til_0_Monday_0", "8:00")).Tekst();
            Assert.Contains("name=\"tillat_tid_fra_0_Monday_0\" value=\"12:00\" class=\"error\"", baklengs);
            Assert.Equal(7200, Regler(tjeneste).NormaltidSekunder("kari", DayOfWeek.Monday));
            Assert.Equal(3600, Regler(tjeneste).NormaltidSekunder("kari", DayOfWeek.Tuesday));
        }

        [Fact]
        public void Interval_editor_opens_closes_adds_deletes_and_copies_to_every_day()
        {
            var tjeneste = _medBrukere("kari");
            var lukket = tjeneste.Get("/rules").Tekst();
            Assert.DoesNotContain("legg_til_intervall_0_Monday", lukket);

            var aapen = tjeneste.Trykk(lukket, "/rules", 1, "knapp_vis_rediger_intervaller_0_Monday").Tekst();
            Assert.Contains("legg_til_intervall_0_Monday", aapen);
            Assert.DoesNotContain("legg_til_intervall_0_Tuesday", aapen);
            Assert.DoesNotContain("legg_til_intervall_0_Monday", tjeneste.Trykk(aapen, "/rules", 1, "skjul_rediger_intervaller_0_Monday").Tekst());

            // Adding an interval appends an empty row with index 1; deleting row 0 afterwards
            // shifts the 9:00 to 10:00 row down to index 0.
            var lagtTil = tjeneste.Trykk(aapen, "/rules", 1, "legg_til_intervall_0_Monday").Tekst();
            Assert.Contains("name=\"tillat_tid_fra_0_Monday_1\" value=\"\"", lagtTil);
            var slettet = tjeneste.Trykk(lagtTil, "/rules", 1, "slett_intervall_0_Monday_0", ("tillat_tid_fra_0_Monday_1", "9:00"), ("tillat_tid_til_0_Monday_1", "10:00")).Tekst();
            Assert.Contains("name=\"tillat_tid_fra_0_Monday_0\" value=\"9:00\"", slettet);
            Assert.DoesNotContain("tillat_tid_fra_0_Monday_1", slettet);

            tjeneste.Trykk(slettet, "/rules", 1, "kopier_intervaller_0_Monday");
            // The first copy spreads 9:00 to 10:00 to every day. This second one, whose start is
            // after its end, is refused, so all seven days keep that interval.
            var feil = tjeneste.Trykk(slettet, "/rules", 1, "kopier_intervaller_0_Monday", ("tillat_tid_fra_0_Monday_0", "11:00")).Tekst();
            Assert.Contains("name=\"tillat_tid_fra_0_Monday_0\" value=\"11:00\" class=\"error\"", feil);
            foreach (DayOfWeek dag in Enum.GetValues(typeof(DayOfWeek)))
                Assert.Equal(new[] { Tuple.Create(TimeSpan.FromHours(9), TimeSpan.FromHours(10)) }, Regler(tjeneste).HentTillatteTider("kari", dag));
        }

        [Fact]
        public void Warnings_and_checkmark_rules_are_added_deleted_and_saved()
        {
            var tjeneste = _medBrukere("kari");
            var side = tjeneste.Trykk(tjeneste.Get("/rules").Tekst(), "/rules", 1, "leggTilAdvarsel").Tekst();
            // The new warning takes index 1 and starts at 00:00, so user 0 already has one warning
            // at index 0.
            Assert.Contains("name=\"advarseltid_0_1\" value=\"00:00\"", side);
            side = tjeneste.Trykk(side, "/rules", 1, "leggTilKryssregel").Tekst();
            side = tjeneste.Trykk(side, "/rules", 1, "leggTilKategori_0", ("kryssregel_kategori_0_0_0", "lekser")).Tekst();
            Assert.Contains("kryssregel_kategori_0_0_1", side);
            side = tjeneste.Trykk(side, "/rules", 1, "slettKategori_0_1").Tekst();
            Assert.DoesNotContain("kryssregel_kategori_0_0_1", side);

            tjeneste.Trykk(side, "/rules", 1, "a", ("advarseltid_0_1", "0:10"), ("advarseltekst_0_1", "Ten minutes"), ("advarsellyd_0_1", "Cow"),
                ("kryssregel_bonustid_0_0", "0:30"), ("kryssregel_antallkryss_0_0_0", "2"));
            var advarsler = Regler(tjeneste).Advarsler("kari").OrderBy(a => a.SekunderIgjen).ToList();
            // 0:10 gives 600 seconds. Ordered by seconds left, the existing warning comes first at
            // 300, so index 1 is the new warning with the Cow sound.
            Assert.Equal(new[] { 300d, 600d }, advarsler.Select(a => a.SekunderIgjen));
            Assert.Equal("Cow", advarsler[1].AdvarselLyd);
            var regel = Regler(tjeneste).KryssRegler("kari").Single();
            Assert.Equal(1800, regel.BonusTidSekunder);
            Assert.Equal(2, regel.KrevdAntallKryss["lekser"]);

            side = tjeneste.Get("/rules").Tekst();
            // A required count of 0 is refused, and the stored count of 2 for lekser stays.
            var feil = tjeneste.Trykk(side, "/rules", 1, "a", ("kryssregel_antallkryss_0_0_0", "0")).Tekst();
            Assert.Contains("name=\"kryssregel_antallkryss_0_0_0\" value=\"0\" class=\"error\"", feil);
            Assert.Equal(2, Regler(tjeneste).KryssRegler("kari").Single().KrevdAntallKryss["lekser"]);

            side = tjeneste.Trykk(side, "/rules", 1, "slettKryssregel_0").Tekst();
            side = tjeneste.Trykk(side, "/rules", 1, "slettAdvarsel_0").Tekst();
            tjeneste.Trykk(side, "/rules", 1, "a");
            Assert.Empty(Regler(tjeneste).KryssRegler("kari"));
            var igjen = Regler(tjeneste).Advarsler("kari").Single();
            Assert.Equal("Five minutes remaining!", igjen.AdvarselTekst);
            Assert.Equal("Fanfare", igjen.AdvarselLyd);
        }

        [Fact]
        public void A_users_settings_are_copied_to_another_and_a_user_is_deleted()
        {
            var tjeneste = _medBrukere("kari", "ola");
            tjeneste.Db.PerformActionOnRegelSett(r => { r.SettNormaltidSekunder("kari", DayOfWeek.Friday, 5400); r.SettHandlingVedOppbruktTid("kari", OppbruktTidReaksjon.LockSession); });

            // In form 2, copy_user_1 with copy_from_1 set to 0 copies kari's Friday time and
            // used-up-time action onto ola.
            tjeneste.Trykk(tjeneste.Get("/rules").Tekst(), "/rules", 2, "copy_user_1", ("copy_from_1", "0"));
            Assert.Equal(5400, Regler(tjeneste).NormaltidSekunder("ola", DayOfWeek.Friday));
            Assert.Equal(OppbruktTidReaksjon.LockSession, Regler(tjeneste).HvaSkjerVedOppbruktTid("ola"));

            // delete_user_0 in form 1 removes kari, leaving ola as the only user.
            tjeneste.Trykk(tjeneste.Get("/rules").Tekst(), "/rules", 1, "delete_user_0");
            Assert.Equal(new[] { "ola" }, Regler(tjeneste).Brukere);
        }

        [Fact]
        public void A_sound_is_played_by_name_and_an_unknown_one_is_404()
        {
            var tjeneste = new Tjeneste();
            // The sound is fetched without logging in, and the body's length is compared with
            // Cow.mp3 from CommonConfig.Lyder.
            var lyd = tjeneste.Get("/rules?snd=Cow");
            Assert.Equal(HttpStatusCode.OK, lyd.StatusCode);
            Assert.Equal(CommonConfig.Lyder.HentLyd("Cow.mp3").Length, lyd.Content.ReadAsByteArrayAsync().Result.Length);
            Assert.Equal(HttpStatusCode.NotFound, tjeneste.Get("/rules?snd=Nope").StatusCode);
        }
    }
}
