/*
 * Books a user's time use and works out how much time is left, using the state (ITilstand)
 * together with the rule set. Used seconds are booked against normal time first, and any rest goes
 * against bonus time. Crosses are traded for bonus time one rule at a time, and only while the
 * bonus time available falls short. Each trade uses the first rule, in the rule set's order, whose
 * every required category count is met. The same matching is replayed on a local copy of the
 * counts to estimate how much bonus time trading could still yield. Clock checks use the local
 * DateTime.Now.
 */
using Common.Regler;
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Bokholderi;

namespace Common.Hjelpefunksjoner
{
    public static class TilstandExtensions
    {
        /// <summary>
        /// Example: 600 s used with 400 s of normal time left books 400 s as normal time and passes
        /// 200 s on to the bonus path.
        /// </summary>
        public static void RegistrerTidsbruk(this IMutableTilstand tilstand, IRegelSett regelsett, string bruker, double sekunderBrukt)
        {
            double gjenstaaendeTidSomSkalBrukes;
            _provAaBrukeNormalTid(tilstand, regelsett, bruker, sekunderBrukt, out gjenstaaendeTidSomSkalBrukes);

            _registrerBonusTidBruk(tilstand, regelsett, bruker, gjenstaaendeTidSomSkalBrukes);
        }
        private static void _provAaBrukeNormalTid(IMutableTilstand tilstand, IRegelSett regelsett, string bruker, double sekunderSomSkalBrukes, out double gjenvaerendeTid)
        {
            // Outside the allowed windows nothing is booked as normal time, so the whole amount is
            // treated as bonus use.
            if (!regelsett.TillattTid(bruker, DateTime.Now))
            {
                gjenvaerendeTid = sekunderSomSkalBrukes;
                return;
            }

            double tidIgjen = Math.Max(0, tilstand.TilgjengligNormalTidIDag(regelsett, bruker));
            // If less remains, only what is left is booked, e.g. 120 s used with 90 s left books
            // 90 s and passes 30 s on; an overdrawn day books nothing and passes it all on.
            if(tidIgjen >= sekunderSomSkalBrukes)
            {
                gjenvaerendeTid = 0;
                tilstand.RegistrerBrukAvNormaltid(bruker, sekunderSomSkalBrukes);
            }
            else
            {
                gjenvaerendeTid = sekunderSomSkalBrukes - tidIgjen;
                tilstand.RegistrerBrukAvNormaltid(bruker, tidIgjen);
            }
        }
        private static void _registrerBonusTidBruk(IMutableTilstand tilstand, IRegelSett regelsett, string bruker, double bonusSekunderBrukt)
        {
            // Trading happens first so that the booking below can cover the use.
            _veksleInnKryssOmNoedvendig(tilstand, regelsett, bruker, bonusSekunderBrukt);

            // Books at most the bonus time available, so a use that trading cannot cover is only
            // partly recorded. Example: 300 s of use, 100 s available and a rule giving 600 s: one
            // trade makes 700 s available, and 300 s is booked.
            tilstand.RegistrerBrukAvBonusTid(bruker, Math.Min(bonusSekunderBrukt, tilstand.TilgjengeligBonusTid(bruker)));
        }

        private static void _veksleInnKryssOmNoedvendig(IMutableTilstand tilstand, IRegelSett regelsett, string bruker, double bonusSekunderBrukt)
        {
            // Stops once enough bonus time exists or no rule matches. Each pass trades one rule's
            // full requirement, and the counts are read again through the state on every pass.
            while(bonusSekunderBrukt > tilstand.TilgjengeligBonusTid(bruker) && tilstand.KanVeksleInnKryss(regelsett, bruker))
            {
                var regel = tilstand.FoersteMatchendeKryssRegel(regelsett, bruker);
                tilstand.VeksleInnKryss(bruker, regel.KrevdAntallKryss, regel.BonusTidSekunder);
            }
        }

        /// <summary>
        /// The result goes negative when more has been used than allowed. Example: 3600 s for the
        /// weekday plus 1800 s of extra time today, minus 4000 s used, gives 1400 s.
        /// </summary>
        public static double TilgjengligNormalTidIDag(this ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            var nåtid = DateTime.Now;
            double brukt = tilstand.BruktTidIDagSekunder(bruker);
            var tillatt = regelsett.NormaltidSekunder(bruker, nåtid.DayOfWeek);

            IDictionary<DateTime, double> ekstratider = tilstand.TilgjengeligEkstratidSekunder(bruker);
            if (ekstratider.ContainsKey(nåtid.Date)) // legger til eventuell ekstratid
            {
                tillatt += ekstratider[nåtid.Date];
            }
            return tillatt - brukt;
        }

        public static double TilgjengeligBonusTid(this ITilstand tilstand, string bruker)
        {
            var brukt = tilstand.BruktBonusTidSekunder(bruker);
            var tjent = tilstand.InnveksletBonusTidSekunder(bruker);
            return tjent - brukt;
        }

        /// <summary>
        /// True if normal time is left inside an allowed window, or if bonus time can be used now.
        /// </summary>
        public static bool TillattVidereBruk(this ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            return _tillattVidereBrukNormalTid(tilstand, regelsett, bruker) || _tillattVidereBrukBonusTid(tilstand, regelsett, bruker);
        }
        private static bool _tillattVidereBrukNormalTid(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            return tilstand.TilgjengligNormalTidIDag(regelsett, bruker) > 0 && regelsett.TillattTid(bruker, DateTime.Now);
        }

        /// <summary>
        /// When bonus time is tied to allowed times it counts only inside a window; otherwise it
        /// counts at any time. Crosses that can still be traded count as usable bonus before they
        /// are traded.
        /// </summary>
        private static bool _tillattVidereBrukBonusTid(ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            bool bonusTidBareTilAngitteTider = regelsett.BonusTidBareTilTillatteTider(bruker);
            bool dennetidenErBonustid = regelsett.TillattTid(bruker, DateTime.Now);
            bool kanBrukeBonustid = tilstand.TilgjengeligBonusTid(bruker) > 0 || tilstand.KanVeksleInnKryss(regelsett, bruker);

            return (!bonusTidBareTilAngitteTider || dennetidenErBonustid) && kanBrukeBonustid;
        }

        /// <summary>
        /// Returnerer totalt med tid som kan brukes uten å måtte vente på tiden renser seg, dvs. normaltid + bonustid
        /// </summary>
        public static double TotaltTillattTidSomKanBrukesNaa(this ITilstand tilstand, IRegelSett regler, string bruker)
        {
            double tidIgjenDag = tilstand.TilgjengligNormalTidIDag(regler, bruker);
            double tidIgjenTillattTid = regler.SekunderIgjenAvTillattTid(bruker);
            // Normal time is capped by what remains of the current window. Example: 1800 s left
            // today but 1200 s left of the window gives 1200 s. If bonus time is also tied to
            // allowed times, bonus is then cut to 1200 - 1200 = 0, for a total of 1200.
            if (tidIgjenTillattTid < tidIgjenDag)
            {
                tidIgjenDag = tidIgjenTillattTid;
            }
            double bonusTidIgjen = _totaltTilgjengeligBonustid(tilstand, regler, bruker);
            if(regler.BonusTidBareTilTillatteTider(bruker) && bonusTidIgjen + tidIgjenDag > tidIgjenTillattTid) // det er kun i dette tilfellet at vi begrenser hvor mye bonustid som er tilgjengelig, da det ellers bare venter på at reglene tillater det
            {
                bonusTidIgjen = tidIgjenTillattTid - tidIgjenDag;                
            }
            return tidIgjenDag + bonusTidIgjen;
        }

        private static double _totaltTilgjengeligBonustid(ITilstand tilstand, IRegelSett regler, string bruker)
        {
            return tilstand.TilgjengeligBonusTid(bruker) + _totalBonusTidSomKanVekslesInn(tilstand, regler, bruker);
        }

        /// <summary>
        /// Works on the local dictionary built by AntallKryss, so the user's stored counts are
        /// untouched. Example: a=5 and one rule requiring a=2 for 600 s trades twice, yields 1200 s
        /// and leaves a=1.
        /// </summary>
        private static double _totalBonusTidSomKanVekslesInn(ITilstand tilstand, IRegelSett regler, string bruker)
        {
            double sum = 0;
            var kryss = tilstand.AntallKryss(regler, bruker);
            while (KanVeksleInnKryss(kryss, regler, bruker))
            {
                var regel = FoersteMatchendeKryssRegel(kryss, regler, bruker);
                foreach(var type in regel.KrevdAntallKryss.Keys)
                {
                    kryss[type] -= regel.KrevdAntallKryss[type];
                }
                sum += regel.BonusTidSekunder;
            }
            return sum;
        }

        public static bool KanVeksleInnKryss(this ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            var antallKryss = tilstand.AntallKryss(regelsett, bruker);
            return KanVeksleInnKryss(antallKryss, regelsett, bruker);
        }

        private static bool KanVeksleInnKryss(IDictionary<string, int> kryss, IRegelSett regelsett, string bruker)
        {
            return FoersteMatchendeKryssRegel(kryss, regelsett, bruker) != null;
        }

        public static IKryssRegel FoersteMatchendeKryssRegel(this ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            var kryss = tilstand.AntallKryss(regelsett, bruker);            
            return FoersteMatchendeKryssRegel(kryss, regelsett, bruker);
        }

        /// <summary>
        /// The order of KryssRegler sets priority, so an earlier matching rule wins even when a
        /// later one grants more time. Returns null when no rule matches.
        /// </summary>
        private static IKryssRegel FoersteMatchendeKryssRegel(IDictionary<string, int> kryss, IRegelSett regelsett, string bruker)
        {
            foreach (var regel in regelsett.KryssRegler(bruker))
            {
                if (_match(kryss, bruker, regel.KrevdAntallKryss))
                {
                    return regel;
                }
            }
            return null;
        }

        /// <summary>
        /// Indexes kryss directly, so kryss must hold every category the rule requires. AntallKryss
        /// with the rule set meets this, since it builds its dictionary from every category named
        /// by any rule.
        /// </summary>
        private static bool _match(IDictionary<string, int> kryss, string bruker, IDictionary<string, int> krav)
        {
            foreach (var kategori in krav.Keys)
            {
                if (kryss[kategori] < krav[kategori])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the maximum over the rules. With no rules at all, LINQ's Max throws
        /// InvalidOperationException.
        /// </summary>
        public static double MaxOppfyllelsesGradBonusRegel(this ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            return regelsett.KryssRegler(bruker).Max(regel => _oppfyllelsesGrad(regel, tilstand, bruker));
        }

        /// <summary>
        /// Each category's count is capped at its requirement, so a surplus in one category cannot
        /// make up for a shortfall in another. Example: a rule requiring a=4 and b=2, with a=5 and
        /// b=1 held, gives (4+1)/6 ≈ 0.83.
        /// </summary>
        private static double _oppfyllelsesGrad(IKryssRegel regel, ITilstand tilstand, string bruker)
        {
            int kravSum = 0;
            int match = 0;
            foreach (var kv in regel.KrevdAntallKryss)
            {
                string kategori = kv.Key;
                kravSum += kv.Value;
                match += Math.Min(tilstand.AntallKryss(bruker, kategori), kv.Value);
            }
            return 1d * match / kravSum;
        }

        /// <summary>
        /// Categories that no rule mentions are left out.
        /// </summary>
        public static IDictionary<string, int> AntallKryss(this ITilstand tilstand, IRegelSett regelsett, string bruker)
        {
            var resultat = new Dictionary<string, int>();
            foreach(var kategori in regelsett.TilgjengeligeKategorier(bruker))
            {
                resultat[kategori] = tilstand.AntallKryss(bruker, kategori);
            }
            return resultat;
        }

        /// <summary>
        /// The lookup needs an exact key match. TilgjengligNormalTidIDag passes the date part only,
        /// with the time at 00:00. A date with no entry gives 0.
        /// </summary>
        public static double TilgjengeligEkstratidSekunder(this ITilstand tilstand, string bruker, DateTime dato)
        {
            var tilgjEkstraTid = tilstand.TilgjengeligEkstratidSekunder(bruker);
            if(tilgjEkstraTid.ContainsKey(dato))
            {
                return tilgjEkstraTid[dato];
            }
            return 0;
        }
    }
}
