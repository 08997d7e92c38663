/*
 * Starts the service. It creates the database folder and brings up the HTTP log page. It then
 * builds TidsKontroller with a log action that writes to both the console and the log page, and
 * feeds user changes to it.
 */
using System;
using System.IO;
using System.Threading;
using Common;
using CommonConfig;
using InternalCommunications;
using Sessions;
using TidsKontrollMainFunctions;

namespace TimeBreakService
{
    /// <summary>
    /// The service's start: the log page, TidsKontroller with its servers and sync client, and the
    /// users who log on.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.PathToDBFile));
            int port = PortNr.GetCurrentPortNr();

            // The + prefix listens on every host name on the service's port.
            var logger = new HttpLogger("http://+:" + port + "/log/");
            logger.Run();
            Action<string> log = melding =>
            {
                Console.WriteLine(melding);
                logger.LogMessage(melding);
            };

            var sesjoner = new Sesjonsbehandler(Console.In, Console.Out);
            var kontroller = new TidsKontroller(DBCommunicationsSingleton.DbComm, 5000, port,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(5), sesjoner.LoggAv, sesjoner.Laas, log);
            log(MiscConstants.ServiceName + " started on port " + port);

            // FoelgBrukerbytter returns only when its input ends; the endless sleep then keeps the
            // process and its servers alive.
            sesjoner.FoelgBrukerbytter(kontroller.ByttBruker);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
