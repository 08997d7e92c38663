/*
 * Runs the built service executable under mono against the machine's real database file, talking
 * to it through stdin, its console output and HTTP. The existing database is moved aside first. In
 * finally the process is killed, the test database is deleted and the original is restored.
 * Polling with _vent covers the delays of the service's start-up and ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common;
using CommonConfig;
using Xunit;

namespace TimeBreak.Tests
{
    /// <summary>
    /// Starts the service as the README says, on this machine's data folder, whose state file is
    /// put back afterwards.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Goes four folders up from the test output folder and reuses the name of that folder's
        /// parent, so the service's build folder of the same name is picked.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../TimeBreakService/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48/TimeBreakService.exe"));

        /// <summary>
        /// Calls hent every 250 ms for up to 60 seconds, ignoring exceptions while the service is
        /// unreachable. It returns the first answer ferdig accepts, or else the last one fetched,
        /// which is null if every call threw.
        /// </summary>
        private static string _vent(Func<string> hent, Func<string, bool> ferdig)
        {
            var frist = DateTime.Now.AddSeconds(60);
            string svar = null;
            while (DateTime.Now < frist)
            {
                try { svar = hent(); if (ferdig(svar)) return svar; } catch (Exception) { }
                Thread.Sleep(250);
            }
            return svar;
        }

        [Fact]
        public void The_service_starts_tracks_the_user_who_logs_on_and_logs_off_when_the_time_is_used_up()
        {
            var dbFil = Paths.PathToDBFile;
            var kopi = dbFil + ".test-backup";
            Directory.CreateDirectory(Path.GetDirectoryName(dbFil));
            if (File.Exists(dbFil)) File.Move(dbFil, kopi);
            var ut = new List<string>();
            Process tjeneste = null;
            try
            {
                var db = new SQLiteCommunication2(dbFil);
                db.PerformActionOnSettings(s => s.SettHashedPassord(PassordHashing.LagHash(Nettleser.Passord)));
                db.PerformActionOnRegelSett(r => r.LeggTilBruker("testbarn"));

                tjeneste = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                });
                tjeneste.OutputDataReceived += (s, e) => { lock (ut) ut.Add(e.Data); };
                tjeneste.BeginOutputReadLine();
                var nettleser = new Nettleser(PortNr.GetCurrentPortNr());

                Assert.Contains("started on port", _vent(() => nettleser.Get("/log/").Tekst(), s => s.Contains("started")));
                tjeneste.StandardInput.WriteLine("testbarn");
                tjeneste.StandardInput.Flush();
                // Waits until the decoded status no longer shows the full 3600 seconds, so at
                // least one tick has counted; a value beginning 35, such as 3590, is then
                // expected.
                var status = _vent(() => Encoding.UTF8.GetString(Convert.FromBase64String(nettleser.Get("/bruker/?bruker=testbarn").Tekst())),
                    s => s.StartsWith("Normaltid: ") && !s.StartsWith("Normaltid: 3600"));
                Assert.StartsWith("Normaltid: 35", status);

                nettleser.LoggInn();
                Assert.Contains("name=\"normaltid_0\" value=\"0:59:", nettleser.Get("/").Tekst());
                var regler = nettleser.Get("/rules").Tekst();
                // Setting today's normal time to 0:00 uses the time up, after which the service's
                // output is expected to report logging testbarn off.
                nettleser.Trykk(regler, "/rules", 1, "a", ("tid_0_" + DateTime.Now.DayOfWeek, "0:00"));

                Assert.Contains("Logging off testbarn", _vent(() => { lock (ut) return string.Join("\n", ut); }, s => s.Contains("Logging off")));
                Assert.Equal("User not logged in", nettleser.Get("/bruker/?bruker=testbarn").Tekst());
            }
            finally
            {
                if (tjeneste != null && !tjeneste.HasExited) tjeneste.Kill();
                tjeneste?.WaitForExit();
                File.Delete(dbFil);
                if (File.Exists(kopi)) File.Move(kopi, dbFil);
            }
        }
    }
}
