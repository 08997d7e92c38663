/*
 * Answers questions from a rule set: which categories the cross rules name, whether a moment falls
 * inside an allowed window, how a weekday's windows read as text, and how many seconds remain of
 * the current window. A window is a pair of start and end times of day. An end at midnight lets
 * the count carry into the following days, adding a full day for each next day whose first window
 * covers the whole day, for at most seven days. It also copies every setting from one user to
 * another.
 */
using System;
using Common.Bokholderi;
using System.Collections.Generic;
using System.Linq;

namespace Common.Regler
{
    public static class RegelsettExtensions
    {
        /// <summary>
        /// Finner alle unike kategorier i alle kryssreglene
        /// </summary>
        public static IEnumerable<string> TilgjengeligeKategorier(this IRegelSett regelsett, string bruker)
        {
            // Distinct makes a category required by several rules appear only once.
            return regelsett.KryssRegler(bruker).SelectMany(r => r.KrevdAntallKryss.Keys).Distinct();
        }
        public static bool TillattTid(this IRegelSett regelsett, string bruker, DateTime tidspunkt)
        {
            var tid = tidspunkt.TimeOfDay;
            // Both ends are inclusive, so a moment exactly at the end time still counts as
            // allowed.
            return regelsett.HentTillatteTider(bruker, tidspunkt.DayOfWeek).Any(tpl => tpl.Item1 <= tid && tid <= tpl.Item2);
        }
        public static void KopierAlleSettingerFraEnBrukerTilEnAnnen(this IMutableRegelSett regler, string fraBruker, string tilBruker)
        {
            // Runs once for each day of the week, seven passes in all.
            foreach (var ukedag in (DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)))
            {
                regler.SettNormaltidSekunder(tilBruker, ukedag, regler.NormaltidSekunder(fraBruker, ukedag));
                regler.SettTillattTid(tilBruker, ukedag, regler.HentTillatteTider(fraBruker, ukedag).ToList());
            }
            regler.SettTillattTidBonusTidBareTilTillatteTider(tilBruker, regler.BonusTidBareTilTillatteTider(fraBruker));
            regler.SettKryssRegler(tilBruker, regler.KryssRegler(fraBruker).ToList());

            // Slett eksisterende advarsler
            foreach(var eksisterendeAdvarsel in regler.Advarsler(tilBruker).ToList())
            {
                // ToList above takes a snapshot of the target's warnings, so deleting them does
                // not change the sequence being iterated.
                regler.SlettAdvarsel(tilBruker, eksisterendeAdvarsel);
            }

            // Kopier alle advarsler
            foreach (var advarsel in regler.Advarsler(fraBruker))
            {
                regler.LeggTilAdvarsel(tilBruker, advarsel);
            }
            regler.SettHandlingVedOppbruktTid(tilBruker, regler.HvaSkjerVedOppbruktTid(fraBruker));
        }
        public static string HentTillatteTiderString(this IRegelSett regler, string bruker, DayOfWeek ukedag, string format)
        {
            var tider = regler.HentTillatteTider(bruker, ukedag);
            if (!tider.Any())
            {
                return "Never";
            }
            // A single window from midnight to midnight is the whole-day rule and reads as
            // "Always". Example: 08:00–10:00 and 18:00–midnight with format "HH:mm" give "08:00 -
            // 10:00, 18:00 - midnight".
            if (tider.Count() == 1 && _isMidnight(tider.First().Item1) && _isMidnight(tider.First().Item2))
            {
                return "Always";
            }
            return string.Join(", ", tider.Select(t => _lagIntervallString(t.Item1, t.Item2, format)));
        }
        private static string _lagIntervallString(TimeSpan fra, TimeSpan til, string format)
        {
            return _lagTidsString(fra, format) + " - " + _lagTidsString(til, format);
        }

        private static string _lagTidsString(TimeSpan tid, string format)
        {
            if (_isMidnight(tid))
            {
                return "midnight";
            }
            return (new DateTime(2015, 1, 1) + tid).ToString(format); // setter opp en dato med riktig tid på seg, så vi kan bruke DateTime.ToString-funksjonaliteten til å formattere
        }

        private static bool _isMidnight(TimeSpan t)
        {
            // The Days component is ignored, so a full 24-hour span also counts as midnight.
            return t.Hours == 0 && t.Minutes == 0 && t.Seconds == 0 && t.Milliseconds == 0;
        }


        /// <summary>
        /// Brukerens reglersett må være låst for lesing når man kaller denne funksjonen
        /// </summary>
        public static double SekunderIgjenAvTillattTid(this IRegelSett regelsett, string bruker)
        {
            var nåtid = DateTime.Now;
            var tid = nåtid.TimeOfDay;
            var tidsintervall = regelsett.HentTillatteTider(bruker, nåtid.DayOfWeek).FirstOrDefault(tpl => tpl.Item1 <= tid && tid <= tpl.Item2);
            // The interval is null when no window of today contains the current time, so no
            // allowed time remains.
            if (tidsintervall == null)
            {
                return 0;
            }

            // hvis slutten på intervallen er midnatt, så kan bruken fortsette inn i neste dag
            if (_isMidnight(tidsintervall.Item2))
            {
                // Returns the seconds to the end of today's window plus the seconds carried over
                // from the following days.
                return (tidsintervall.Item2 - tid).TotalSeconds + _sekunderIgjenAvTillattTidOverFlereDager(regelsett, bruker, nåtid.DayOfWeek, 0);
            }

            return (tidsintervall.Item2 - tid).TotalSeconds;
        }

        /// <summary>
        /// Kombinerer dager der regelen er å tillate maskinen å kjøre resten av dagen med metoden over
        /// </summary>
        private static double _sekunderIgjenAvTillattTidOverFlereDager(IRegelSett regelsett, string bruker, DayOfWeek dayOfWeek, int antallKall)
        {
            // Seven whole-day days in a row mean use is never cut off, which is reported as
            // positive infinity.
            if (antallKall >= 7) // hindrer evig loop
            {
                return double.PositiveInfinity;
            }

            var nesteDag = (DayOfWeek)(((int)dayOfWeek + 1) % 7);
            var tider = regelsett.HentTillatteTider(bruker, nesteDag);
            // Only the next day's first window is looked at.
            var tid = tider.FirstOrDefault();
            if (tid == null)
            {
                return 0;
            }

            // hvis regelen er "Hele døgnet tillatt"
            if (_isMidnight(tid.Item1) && _isMidnight(tid.Item2))
            {
                return 60 * 60 * 24 + _sekunderIgjenAvTillattTidOverFlereDager(regelsett, bruker, nesteDag, ++antallKall); // 60*60*24 = sekunder på et døgn
            }

            // A next-day window that does not start at midnight means use must stop at midnight,
            // so nothing carries over. Example: a next-day window of 00:00–02:00 adds 7200 s.
            if (!_isMidnight(tid.Item1))
            {
                return 0;
            }
            return tid.Item2.TotalSeconds;
        }
    }
}
