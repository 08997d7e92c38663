/*
 * Bundles one user's normal-time usage, extra-time grants and bonus bookkeeping into a single
 * data-contract object, and forwards each call to the part it concerns. It takes no lock of its
 * own; any guarding is done inside the parts. Merging from another BrukerOversikt merges each of
 * the three parts with its counterpart.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common
{
    [DataContract]
    public class BrukerOversikt
    {
        [DataMember]
        private NormaltidBrukOversikt NormaltidBrukOversikt;
        [DataMember]
        private EkstratidOversikt EkstratidOversikt;
        [DataMember]
        private BonusOversikt BonusOversikt;

        public BrukerOversikt()
        {
            NormaltidBrukOversikt = new NormaltidBrukOversikt();
            EkstratidOversikt = new EkstratidOversikt();
            BonusOversikt = new BonusOversikt();
        }

        /// <summary>
        /// Each part merges by its own rule: bonus counters keep the maximum, and extra-time
        /// entries are added by Guid. The three parts share no state, so their order does not
        /// matter.
        /// </summary>
        internal void OppdaterFraAnnetOversiktObject(BrukerOversikt brukerOversikt)
        {
            NormaltidBrukOversikt.OppdaterFraAnnetOversiktObjekt(brukerOversikt.NormaltidBrukOversikt);
            EkstratidOversikt.OppdaterFraAnnetOversiktObjekt(brukerOversikt.EkstratidOversikt);
            BonusOversikt.OppdaterFraAnnetOversiktObjekt(brukerOversikt.BonusOversikt);
        }

        internal void RegistrerBrukAvNormalTid(double sekunder)
        {
            NormaltidBrukOversikt.RegistrerBrukAvTid(sekunder);
        }

        internal void RegistrerBrukAvBonusTid(double sekunder)
        {
            BonusOversikt.RegistrerBrukAvBonusTid(sekunder);
        }

        internal double BruktNormalTidIDag()
        {
            return NormaltidBrukOversikt.BruktTid;
        }

        internal double TotaltBruktBonusTid()
        {
            return BonusOversikt.BruktBonustid;
        }

        internal IDictionary<string, int> AntallKryss()
        {
            return BonusOversikt.AntallKryss();
        }

        internal int AntallKryss(string kategori)
        {
            return BonusOversikt.AntallKryss(kategori);
        }

        internal void RegistrerKryss(string kategori, int antallNyeKryss)
        {
            BonusOversikt.RegistrerKryss(kategori, antallNyeKryss);
        }
        /// <summary>
        /// Returns EkstratidOversikt's own list, already cleared of grants dated before today, not
        /// a copy.
        /// </summary>
        internal IEnumerable<Ekstratid> HentEkstratid()
        {
            return EkstratidOversikt.Ekstratider;            
        }

        /// <summary>
        /// Goes through the Ekstratider getter, so old grants are pruned before the new one is
        /// appended. The append itself happens outside the lock.
        /// </summary>
        internal void LeggTilEkstratid(Ekstratid et)
        {
            EkstratidOversikt.Ekstratider.Add(et);
        }

        internal double InnveksletBonusTidSekunder()
        {
            return BonusOversikt.InnveksletBonusTidSekunder;
        }

        internal void VeksleInnKryss(IDictionary<string, int> antallKryssSomVekslesInn, double bonusTidSomLeggesTil)
        {
            BonusOversikt.VeksleInnKryss(antallKryssSomVekslesInn, bonusTidSomLeggesTil);
        }
    }
}
