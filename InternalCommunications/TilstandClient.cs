/*
 * Runs a polling loop on a timer. Each round reads the hashed password and the list of other hosts
 * from settings, then handles the hosts one after another. For each host it fetches the state,
 * rules and settings strings, merges them into the local copies and stores a HostStatus for that
 * host.
 */
using System;
using System.Security.Cryptography;
using System.Timers;
using Common;
using Common.Settings;

namespace InternalCommunications
{
    /// <summary>
    /// Polls every other host for its state, rules and settings, merges them into this machine's,
    /// and records each host's status.
    /// </summary>
    public class TilstandClient
    {
        private readonly string _mappe;
        private readonly IDBCommunication2 _dbcomm;
        private readonly TimeSpan _timeout;
        private readonly Timer _timer;

        public TilstandClient(string mappe, IDBCommunication2 dbcomm, TimeSpan interval, TimeSpan timeout)
        {
            _mappe = mappe;
            _dbcomm = dbcomm;
            _timeout = timeout;
            // One round at a time: the timer is started again when a round ends.
            _timer = new Timer(interval.TotalMilliseconds) { AutoReset = false };
            // The restart sits in finally, so a round that throws still schedules the next one.
            _timer.Elapsed += (s, e) =>
            {
                try { _oppdaterFraAndreMaskiner(); }
                finally { _timer.Start(); }
            };
        }

        public void Run()
        {
            _timer.Start();
        }

        private void _oppdaterFraAndreMaskiner()
        {
            string passord = _dbcomm.GetNonPersistableSettings().GetHashedPassord();
            // The host list is read anew each round, so hosts added in settings are polled from
            // the next round on.
            foreach (var host in _dbcomm.GetNonPersistableSettings().GetOtherHosts())
            {
                var status = _oppdaterFraHost(host, passord);
                _dbcomm.PerformActionOnSettings(s => s.SettHostStatus(host.Hostname, status));
            }
        }

        private HostStatus _oppdaterFraHost(Host host, string passord)
        {
            Tuple<string, string, string> svar;
            // The catches run most specific first: a wrong password, then a refusing host.
            // Anything else, such as a timeout or a bad host name, counts as NoConnection.
            try
            {
                svar = TilstandOgRegelsettHenter.HentTilstandOgRegelsett(host.Hostname, host.PortNr, passord, _timeout, _mappe);
            }
            catch (CryptographicException) { return HostStatus.PasswordError; }
            catch (NoConnectionException) { return HostStatus.ConnectionRefused; }
            catch (Exception) { return HostStatus.NoConnection; }

            try
            {
                // The three merges run as separate actions. If the rules or settings fail to
                // parse, the merges already done stay applied and the host is marked ParseError.
                _dbcomm.PerformActionOnTilstand(t => t.OppdaterFraString(svar.Item1));
                _dbcomm.PerformActionOnRegelSett(r => r.OppdaterFraString(svar.Item2));
                _dbcomm.PerformActionOnSettings(s => s.OppdaterFraString(svar.Item3));
                return HostStatus.Ok;
            }
            catch (Exception)
            {
                return HostStatus.ParseError;
            }
        }
    }
}
