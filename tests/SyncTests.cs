/*
 * Runs two services in one process, with a as the client syncing from b as its other host, and
 * checks what a records about b as b's password hash changes. a's client interval is shortened to
 * 200 ms so its polls come quickly, and its host status is read through _ventPaaStatus. The
 * fetcher is also called directly to check which exceptions it throws.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Common;
using Common.Settings;
using InternalCommunications;
using Xunit;

namespace TimeBreak.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Sleeps before each read and gives up after 30 seconds, returning the last status, so a
        /// timeout shows up as an assertion mismatch.
        /// </summary>
        private static HostStatus _ventPaaStatus(Tjeneste a, HostStatus forventet)
        {
            var frist = DateTime.Now.AddSeconds(30);
            HostStatus status;
            do
            {
                Thread.Sleep(100);
                status = a.Db.GetNonPersistableSettings().GetOtherHosts().Single().Status;
            } while (status != forventet && DateTime.Now < frist);
            return status;
        }

        /// <summary>
        /// Replaces a's host list with a single localhost entry whose status is Unknown.
        /// </summary>
        private static void _settHost(Tjeneste a, int port) =>
            a.Db.PerformActionOnSettings(s => s.SettOtherHosts(new[] { new Host("localhost", port, HostStatus.Unknown) }));

        [Fact]
        public void The_client_merges_another_machines_state_rules_and_settings_and_records_its_status()
        {
            var b = new Tjeneste(oppsett: db =>
            {
                db.PerformActionOnRegelSett(r => r.LeggTilBruker("ola"));
                db.PerformActionOnTilstand(t => t.LeggTilKryss("ola", "lekser", 3));
            });
            var hash = b.Db.GetNonPersistableSettings().GetHashedPassord();
            // No password is hashed for a; instead it stores b's hash, so both sides share it.
            var a = new Tjeneste(passord: null, oppsett: db => db.PerformActionOnSettings(s => s.SettHashedPassord(hash)), klientIntervall: TimeSpan.FromMilliseconds(200));
            _settHost(a, b.Port);

            Assert.Equal(HostStatus.Ok, _ventPaaStatus(a, HostStatus.Ok));
            Assert.Contains("ola", a.Db.GetNonPersistableRegelSett().Brukere);
            Assert.Equal(3, a.Db.GetNonPersistableTilstand().AntallKryss("ola", "lekser"));

            b.Db.PerformActionOnSettings(s => s.SettHashedPassord(PassordHashing.LagHash("annet")));
            Assert.Equal(HostStatus.PasswordError, _ventPaaStatus(a, HostStatus.PasswordError));

            b.Db.PerformActionOnSettings(s => s.SettHashedPassord(""));
            Assert.Equal(HostStatus.ConnectionRefused, _ventPaaStatus(a, HostStatus.ConnectionRefused));

            // LedigPort frees the port it found, so nothing listens there.
            _settHost(a, Tjeneste.LedigPort());
            Assert.Equal(HostStatus.NoConnection, _ventPaaStatus(a, HostStatus.NoConnection));
        }

        [Fact]
        public void HentTilstandOgRegelsett_returns_the_strings_or_throws_as_HostChecker_expects()
        {
            var b = new Tjeneste(oppsett: db => db.PerformActionOnRegelSett(r => r.LeggTilBruker("ola")));
            var hash = b.Db.GetNonPersistableSettings().GetHashedPassord();
            var timeout = TimeSpan.FromSeconds(10);

            // Item2 is b's rule set serialized as LagString produces it.
            var svar = TilstandOgRegelsettHenter.HentTilstandOgRegelsett("localhost", b.Port, hash, timeout, null);
            Assert.Equal(b.Db.GetNonPersistableRegelSett().LagString(), svar.Item2);

            // ThrowsAny accepts subclasses of the expected exception, while Assert.Throws below
            // demands NoConnectionException exactly.
            Assert.ThrowsAny<CryptographicException>(() => TilstandOgRegelsettHenter.HentTilstandOgRegelsett("localhost", b.Port, PassordHashing.LagHash("annet"), timeout, null));
            Assert.ThrowsAny<FormatException>(() => TilstandOgRegelsettHenter.HentTilstandOgRegelsett("ikke et navn", b.Port, hash, timeout, null));
            b.Db.PerformActionOnSettings(s => s.SettHashedPassord(PassordHashing.LagHash("")));
            Assert.Throws<NoConnectionException>(() => TilstandOgRegelsettHenter.HentTilstandOgRegelsett("localhost", b.Port, hash, timeout, null));
        }

        [Fact]
        public void Register_page_shows_the_expiry_date_and_refuses_a_wrong_key()
        {
            var tjeneste = new Tjeneste().LoggInn();
            var utloep = tjeneste.Db.GetNonPersistableTilstand().GetUtloepsDato();
            // Value assumes the state already holds an expiry date.
            Assert.Contains(utloep.Value.ToString("yyyy-MM-dd"), tjeneste.Get("/register").Tekst());

            var svar = tjeneste.Post("/register", ("Email", "forelder@example.com"), ("Nokkel", "0000-0000-0000-0000"));
            // A key that does not match is refused, and the stored expiry date stays as it was.
            Assert.Contains("does not match", svar.Tekst());
            Assert.Equal(utloep, tjeneste.Db.GetNonPersistableTilstand().GetUtloepsDato());
        }
    }
}
