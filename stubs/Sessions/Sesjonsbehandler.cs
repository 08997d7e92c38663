// Stand-in for the Windows session manager, which tells a service who logs on and carries out
// log-off and lock; these machines have none. Each line on standard input names the user who
// logs on (an empty line: nobody); log-off and lock are written on standard output.
using System;
using System.IO;

namespace Sessions
{
    public class Sesjonsbehandler
    {
        private readonly TextReader _inn;
        private readonly TextWriter _ut;
        private Action<string> _byttBruker = bruker => { };

        public Sesjonsbehandler(TextReader inn, TextWriter ut)
        {
            _inn = inn;
            _ut = ut;
        }

        /// <summary>
        /// Hands each user who logs on to byttBruker, until standard input ends.
        /// </summary>
        public void FoelgBrukerbytter(Action<string> byttBruker)
        {
            _byttBruker = byttBruker;
            string linje;
            while ((linje = _inn.ReadLine()) != null)
            {
                linje = linje.Trim();
                byttBruker(linje == "" ? null : linje);
            }
        }

        /// <summary>
        /// After a log-off nobody is logged on, as the real session manager would report.
        /// </summary>
        public void LoggAv(string bruker)
        {
            _ut.WriteLine("Logging off " + bruker);
            _byttBruker(null);
        }

        public void Laas(string bruker)
        {
            _ut.WriteLine("Locking the session of " + bruker);
        }
    }
}
