/*
 * Holds a list of extra-time grants and drops every grant dated before today's local date whenever
 * the Ekstratider property is read or set. Today's total is the sum of today's grants. Merging
 * from another copy appends only grants whose Guid is not yet present. The lock is recreated
 * before deserialization and guards pruning and replacement of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Common
{
    [DataContract]
    public class EkstratidOversikt
    {
        private Object _lock;
        [DataMember]
        private List<Ekstratid> _ekstratider = new List<Ekstratid>(); // må være privat med underscore for så at serializeren ikke bruker property-setteren som trenger loking av objektet

        public EkstratidOversikt() { _init(); }
        private void _init()
        {
            _lock = new object();
        }
        [OnDeserializing]
        private void _onDeserializing(StreamingContext c) { _init(); }

        public List<Ekstratid> Ekstratider
        {
            // Because pruning runs on every read, callers never see past grants. The list returned
            // is the shared instance, though.
            get { _fjernGamleEkstratider();  return _ekstratider; }
            set { 
                lock (_lock)
                {
                    _ekstratider = value;
                }
                _fjernGamleEkstratider(); 
            }
        }

        private void _fjernGamleEkstratider()
        {
            lock(_lock)
            {
                DateTime idag = DateTime.Now.Date;
                _ekstratider.RemoveAll(ekstratid => ekstratid.Dato.Date < idag);
            }
        }

        internal double EkstraTidTilgjengeligIDag()
        {
            DateTime idag = DateTime.Now.Date;
            // Future-dated grants stay in the list but are not counted here. Example: grants of
            // 600 s and 300 s dated today give 900.
            var aktuelleEkstratider = Ekstratider.Where(ekstratid => ekstratid.Dato.Date == idag);
            return aktuelleEkstratider.Sum(ekstratid => ekstratid.EkstraSekunder);
        }
        internal void OppdaterFraAnnetOversiktObjekt(EkstratidOversikt ekstratidOversikt)
        {
            // Grants are matched by Guid only, so merging the same grant twice adds it once.
            var nyeEkstratider = ekstratidOversikt.Ekstratider.Where(nyEkstratid => !Ekstratider.Any(eksisterendeEkstratid => nyEkstratid.Guid == eksisterendeEkstratid.Guid));
            Ekstratider.AddRange(nyeEkstratider);
        }

        internal void LeggTilEkstratid(DateTime dato, int ekstraSekunder)
        {
            Ekstratider.Add(Ekstratid.LagNy(dato, ekstraSekunder));
        }
    }
}
