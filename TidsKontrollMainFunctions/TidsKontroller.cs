/*
 * Runs a time tracker on a periodic timer and starts the HTTP servers and state client that share
 * its data. The constructor stores the database access and the callbacks, starts the timer, then
 * starts the servers and the client. Each timer tick measures the real seconds since the previous
 * tick and hands them, along with the current rule set and the database-held state, to the
 * tracker. The same tracker instance is used by the tick handler, the user server and the public
 * user methods.
 */
using System;
using System.Timers;
using Common;
using Common.Bokholderi;
using Common.Regler;
using CommonConfig;
using InternalCommunications;
using TidsTracking;

namespace TidsKontrollMainFunctions
{
    public class TidsKontroller
    {
        private TidsTracker _tidsTracker;

        private readonly IDBCommunication2 _dbcomm;

        private TilstandServer _server;

        private TilstandClient _client;

        private BrukerServer _brukerServer;

        private AdminServer _adminServer;

        private AdjustmentsServer _adjustmentsServer;

        private RegelSetupServer _regelSetupServer;

        private EmbeddedWebServer _embeddedServer;

        private Logout _logoutServer;

        private RegisterServer _registerServer;
        
        /// <summary>
        /// Set when the object is created, so the first tick measures from construction rather than
        /// from when the timer starts.
        /// </summary>
        private DateTime _prevTime = DateTime.Now;
        
        private Action<string> _userLogOut;

        private Action<string> _userLockSession;

        private Action<string> _logMessage;

        private readonly int _portnr;

        /// <summary>
        /// The update frequency is in milliseconds, and the port is used in every server URL built
        /// by _lagUrl.
        /// </summary>
        public TidsKontroller(IDBCommunication2 dbcomm, 
            double oppdateringsfrekvensMillisekunder, 
            int portnr,
            TimeSpan clientInterval,
            TimeSpan clientTimeout,
            Action<string> userLogOut,
            Action<string> userLockSession,
            Action<string> logMessage)
        {
            _portnr = portnr;
            _dbcomm = dbcomm;

            _tidsTracker = new TidsTracker();

            _userLogOut = userLogOut;

            _userLockSession = userLockSession;

            _logMessage = logMessage;

            // The timer raises Elapsed on a thread-pool thread, so ticks can overlap the web
            // servers' access to the tracker.
            var t = new Timer(oppdateringsfrekvensMillisekunder);
            t.Elapsed += t_Tick;
            t.Start();

            _startServers();
            _startClient(clientInterval, clientTimeout);
        }

        public void ByttBruker(string nyBruker)
        {
            _tidsTracker.ByttBruker(nyBruker);
        }

        public string CurrentUser
        {
            get { return _tidsTracker.CurrentUser; }
        }

        private void _startServers()
        {
            _server = new TilstandServer(_logMessage, _lagUrl(UrlFolders.InternTilstandFolder), _dbcomm);
            _server.Run();

            _brukerServer = new BrukerServer(_logMessage, _lagUrl(UrlFolders.BrukerServerFolder), _dbcomm, _tidsTracker);
            _brukerServer.Run();

            // A single LoginManager, built from the stored hashed password, is passed to the
            // admin, adjustments, rule-setup, logout and register servers, so they all check
            // against the same instance.
            var hashedSettingsPwd = _dbcomm.GetNonPersistableSettings().GetHashedPassord();
            var loginManager = new LoginManager(hashedSettingsPwd);

            _adminServer = new AdminServer(loginManager, _logMessage, _lagUrl(UrlFolders.AdminServerFolder), _dbcomm);
            _adminServer.Run();

            _adjustmentsServer = new AdjustmentsServer(loginManager, _logMessage, _lagUrl(UrlFolders.AdjustmentsServerFolder), _dbcomm);
            _adjustmentsServer.Run();

            _regelSetupServer = new RegelSetupServer(loginManager, _logMessage, _lagUrl(UrlFolders.RegelSetupServerFolder), _dbcomm);
            _regelSetupServer.Run();
            
            _embeddedServer = new EmbeddedWebServer(_logMessage, _lagUrl(UrlFolders.DocsServerFolder), "InternalCommunications");
            _embeddedServer.Run();

            _logoutServer = new Logout(loginManager, _logMessage, _lagUrl(UrlFolders.LogoutServerFolder));
            _logoutServer.Run();

            _registerServer = new RegisterServer(loginManager, _logMessage, _lagUrl(UrlFolders.RegisterServerFolder), _dbcomm);
            _registerServer.Run();
        }

        private string _lagUrl(string folder)
        {
            if(folder != "")
            {
                folder += "/";
            }

            return "http://+:" + _portnr + "/" + folder;
        }

        private void _startClient(TimeSpan interval, TimeSpan timeout)
        {
            // The client uses the same folder that the state server is given, so both sides of
            // the state exchange agree on it.
            _client = new TilstandClient(UrlFolders.InternTilstandFolder, _dbcomm, interval, timeout);
            _client.Run();
        }

        private void t_Tick(object sender, EventArgs e)
        {
            try
            {

                var tn = DateTime.Now;
                // The tracker is credited with the measured wall-clock time, not the configured
                // interval, so a delayed tick still counts the real time: a tick 2.5 seconds after
                // the previous one passes 2.5.
                var secondsElapsed = (tn - _prevTime).TotalSeconds;
                _prevTime = tn;

                // The rules are read once, before the state callback runs, so the whole tick is
                // tracked against the same rule set.
                var regler = _dbcomm.GetNonPersistableRegelSett();
                _dbcomm.PerformActionOnTilstand(tilstand =>
                    _tidsTracker.TrackTid(secondsElapsed, tilstand, regler, _userLogOut, _userLockSession));

            }
            catch(Exception ex)
            {
                // Any exception is logged and swallowed so it does not leave the timer handler,
                // and later ticks keep running.
                this._logMessage("t_Tick Exception: " + ex + ", stack trace: " +ex.StackTrace);
                
            }
        }


    }


}
