/*
 * Keeps one user's cross (kryss) counts per category and bonus-time seconds, and changes them all
 * under one private lock. Earned crosses and crosses traded for bonus time are kept in two
 * separate dictionaries. The number still usable in a category is earned minus traded. Merging
 * from another copy keeps the larger value of every counter and dictionary entry, so merging the
 * same copy twice changes nothing. The lock and both dictionaries are created again before
 * deserialization, because the data-contract serializer does not run the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Common
{
    [DataContract]
    public class BonusOversikt
    {
        [DataMember]
        public double BruktBonustid { get; private set; } // antall sekunder brukt overskytende tid
        /// <summary>
        /// Grows only through positive registrations and merges. Trading crosses never lowers it; a
        /// trade is recorded in KryssVeksletInnIBonustid instead.
        /// </summary>
        [DataMember]
        private SerializableDictionary<string, int> Kryss; // antall kryss som er opptjent per kategori
        [DataMember]
        private SerializableDictionary<string, int> KryssVeksletInnIBonustid; // antall kryss som er vekslet inn i bonustid per kategori
        [DataMember]
        internal double InnveksletBonusTidSekunder; // antall sekunder overskytende tid er opptjent

        private Object _lock;
        public BonusOversikt() { _init(); }
        private void _init()
        {
            _lock = new object();
            Kryss = new SerializableDictionary<string, int>();
            KryssVeksletInnIBonustid = new SerializableDictionary<string, int>();
        }
        /// <summary>
        /// OnDeserializing runs before members are filled in. The fresh dictionaries are then
        /// replaced by the stored ones, and the lock, which is not a data member, still gets
        /// created.
        /// </summary>
        [OnDeserializing]
        private void _onDeserializing(StreamingContext c) { _init(); }
        internal void RegistrerBrukAvBonusTid(double sekunder)
        {
            lock (_lock)
            {
                BruktBonustid += sekunder;
            }
        }
        /// <summary>
        /// All four merges run inside this object's lock. The other object is read without taking
        /// its lock.
        /// </summary>
        internal void OppdaterFraAnnetOversiktObjekt(BonusOversikt annetOversiktObjekt)
        {
            lock (_lock)
            {
                _oppdaterBruktBonustidFraAnnetOversiktObjekt(annetOversiktObjekt);
                _oppdaterKryssFraAnnetOversiktObjekt(annetOversiktObjekt);
                _oppdaterInnveksledeKryssFraAnnetOversiktObjekt(annetOversiktObjekt);
                _oppdaterFaattBonustidFraAnnetOversiktObjekt(annetOversiktObjekt);
            }
        }
        private void _oppdaterFaattBonustidFraAnnetOversiktObjekt(BonusOversikt annetOversiktObjekt)
        {
            InnveksletBonusTidSekunder = Math.Max(InnveksletBonusTidSekunder, annetOversiktObjekt.InnveksletBonusTidSekunder);
        }
        private void _oppdaterInnveksledeKryssFraAnnetOversiktObjekt(BonusOversikt annetOversiktObjekt)
        {
            _oppdaterDictionaryFraAnnetOversiktObjekt(KryssVeksletInnIBonustid, annetOversiktObjekt.KryssVeksletInnIBonustid);
        }
        /// <summary>
        /// Keeps the maximum per key and leaves keys found only in dict alone. Example: {a:3}
        /// merged with {a:5, b:1} gives {a:5, b:1}.
        /// </summary>
        private void _oppdaterDictionaryFraAnnetOversiktObjekt(IDictionary<string, int> dict, IDictionary<string, int> annenDict)
        {
            foreach (var kategori in annenDict.Keys)
            {
                if (!dict.ContainsKey(kategori))
                {
                    dict[kategori] = annenDict[kategori];
                }
                else
                {
                    dict[kategori] = Math.Max(dict[kategori], annenDict[kategori]);
                }
            }
        }
        private void _oppdaterKryssFraAnnetOversiktObjekt(BonusOversikt annetOversiktObjekt)
        {
            _oppdaterDictionaryFraAnnetOversiktObjekt(Kryss, annetOversiktObjekt.Kryss);
        }
        private void _oppdaterBruktBonustidFraAnnetOversiktObjekt(BonusOversikt annetOversiktObjekt)
        {
            BruktBonustid = Math.Max(BruktBonustid, annetOversiktObjekt.BruktBonustid);
        }
        /// <summary>
        /// Builds a new dictionary so the result can be used outside the lock. Categories that
        /// appear only in the traded dictionary are left out. Example: earned a=5 and traded a=3
        /// give a=2.
        /// </summary>
        internal IDictionary<string, int> AntallKryss()
        {
            Dictionary<string, int> result;
            lock (_lock)
            {
                result = new Dictionary<string, int>();
                foreach (var kategori in Kryss.Keys)
                {
                    result[kategori] = Kryss[kategori];
                    if (KryssVeksletInnIBonustid.ContainsKey(kategori))
                    {
                        result[kategori] -= KryssVeksletInnIBonustid[kategori];
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Uses the same earned-minus-traded arithmetic for one category. A category never earned
        /// gives 0.
        /// </summary>
        internal int AntallKryss(string kategori)
        {
            int result;
            lock (_lock)
            {
                if (Kryss.ContainsKey(kategori))
                {
                    if (KryssVeksletInnIBonustid.ContainsKey(kategori))
                    {
                        result = Kryss[kategori] - KryssVeksletInnIBonustid[kategori];
                    }
                    else
                    {
                        result = Kryss[kategori];
                    }
                }
                else
                {
                    result = 0;
                }
            }
            return result;
        }
        /// <summary>
        /// A positive count adds earned crosses. Zero or a negative count is recorded as traded
        /// instead: -2 adds 2 to the traded count, which lowers the usable count by 2 without
        /// adding bonus time, and 0 creates a traded entry of 0.
        /// </summary>
        internal void RegistrerKryss(string kategori, int antallNyeKryss)
        {
            lock (_lock)
            {
                if (antallNyeKryss > 0)
                {
                    if (!Kryss.ContainsKey(kategori))
                    {
                        Kryss[kategori] = 0;
                    }
                    Kryss[kategori] += antallNyeKryss;
                }
                else
                {
                    _veksleInn(kategori, -antallNyeKryss);
                }
            }
        }
        /// <summary>
        /// Crosses and seconds change together inside the lock, so no locked reader sees crosses
        /// spent without the matching time granted.
        /// </summary>
        internal void VeksleInnKryss(IDictionary<string, int> antallKryssSomVekslesInn, double bonusTidSomLeggesTil)
        {
            lock (_lock)
            {
                _reduserKryss(antallKryssSomVekslesInn);
                InnveksletBonusTidSekunder += bonusTidSomLeggesTil;
            }
        }

        private void _reduserKryss(IDictionary<string, int> antallKryssSomVekslesInn)
        {
            foreach (var kategori in antallKryssSomVekslesInn.Keys)
            {
                _veksleInn(kategori, antallKryssSomVekslesInn[kategori]);
            }
        }

        /// <summary>
        /// The caller must hold the lock. The entry is created at 0 first so that += works on a new
        /// category.
        /// </summary>
        private void _veksleInn(string kategori, int antall)
        {
            if(!KryssVeksletInnIBonustid.ContainsKey(kategori))
            {
                KryssVeksletInnIBonustid[kategori] = 0;
            }
            KryssVeksletInnIBonustid[kategori] += antall;
        }
    }
}
