/*
 * Keeps each user's rules in a dictionary keyed by user name and turns the whole set into XML and
 * back with DataContractSerializer, so it can be stored as one string and merged with another
 * copy. Apart from LeggTilBruker, methods that take a user name hold the private lock and first
 * check that the user exists and is active, otherwise throwing UkjentBrukerException. Nothing here
 * removes a key from the dictionary: deleting a user only clears Active. OppdaterFraString merges
 * another serialized set user by user, keeping whichever BrukerRegler has the later LastChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Common.Regler
{
    /// <summary>
    /// Start and end time of day for one allowed interval, marked for data contract serialization.
    /// </summary>
    [DataContract]
    internal class TillattTidsIntervall
    {
        [DataMember]
        public TimeSpan StartTid { get; set; }
        [DataMember]
        public TimeSpan SluttTid { get; set; }
    }

    [DataContract]
    internal class SerializableRegelSett : IMutableRegelSett
    {
        /// <summary>
        /// Not a data member, so it never appears in the XML and must be rebuilt after
        /// deserialization.
        /// </summary>
        private Object _lock;

        /// <summary>
        /// Entries for deleted users stay here with Active cleared, so they are written by
        /// LagString and carried through merges like active ones.
        /// </summary>
        [DataMember]
        private Dictionary<string, BrukerRegler> _regler = new Dictionary<string, BrukerRegler>();
        
        public SerializableRegelSett()
        { 
            _init();
        }

        private void _init()
        {
            _lock = new Object();
        }

        /// <summary>
        /// DataContractSerializer does not run the constructor, so without this hook a deserialized
        /// set would have a null _lock and its first lock statement would throw.
        /// </summary>
        [OnDeserializing]
        private void _onDeserializing(StreamingContext c)
        {
            _init();
        }

        /// <summary>
        /// Parses XML in the form LagString writes into a fresh set whose lock comes from
        /// _onDeserializing.
        /// </summary>
        public static SerializableRegelSett FromStringXML(string xml)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SerializableRegelSett));
            return (SerializableRegelSett)serializer.ReadObject(XmlReader.Create(new StringReader(xml)));
        }

        public string LagString()
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SerializableRegelSett));

            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                // Holding the lock keeps other threads from changing _regler while the serializer
                // walks it.
                lock (_lock)
                {
                    serializer.WriteObject(writer, this);
                    writer.Flush();
                }
            }
            return sb.ToString();
        }

        public void OppdaterFraString(string annetRegelsettString)
        {
            lock (_lock)
            {
                // Parsing happens inside the lock, so other calls on this set see either the state
                // before the merge or the state after it.
                SerializableRegelSett annetSettObjekt = FromStringXML(annetRegelsettString);
                foreach (string brukeren in annetSettObjekt._regler.Keys)
                {
                    // Example: if this set has user A with LastChanged 10:00 and the other has A
                    // at 11:00, the other's entry replaces it; with equal times the local entry
                    // stays. Users missing here are always taken over.
                    if (!_regler.ContainsKey(brukeren) || annetSettObjekt._regler[brukeren].LastChanged > _regler[brukeren].LastChanged)
                    {
                        // Denne hadde ikke denne brukeren eller en eldre versjon av denne brukeren. Ta denne.
                        _regler[brukeren] = annetSettObjekt._regler[brukeren];
                    }
                }

                // Hvis den andre ikke har en bruker som jeg har, trenger vi ikke gjøre noe
            }

        }

        /// <summary>
        /// Lists only active users, as a copy taken under the lock.
        /// </summary>
        public IEnumerable<string> Brukere
        {
            get
            {
                lock (_lock)
                {
                    return _regler.Keys.Where(b => _regler[b].Active).ToList();
                }
            }
        }

        /// <summary>
        /// Adds empty rules for an unknown name, reactivates a deleted user with the old rules
        /// intact, and does nothing for an active user; unlike the other per-user methods it never
        /// throws.
        /// </summary>
        public void LeggTilBruker(string brukernavn)
        {
            lock (_lock)
            {
                if (!_regler.ContainsKey(brukernavn))
                {
                    _regler[brukernavn] = new BrukerRegler();
                }
                else if (!_regler[brukernavn].Active)
                {
                    _regler[brukernavn].Active = true;
                }
            }
        }

        /// <summary>
        /// Throws for a user who is unknown or already deleted; otherwise only Active is cleared,
        /// so the rules remain in the dictionary.
        /// </summary>
        public void SlettBruker(string brukernavn)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(brukernavn);
                _regler[brukernavn].Active = false;
            }
        }

        public BrukerStatus GetStatus(string bruker)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].Status;
            }
        }

        public void SettStatus(string bruker, BrukerStatus status)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].Status = status;
            }
        }

        public double NormaltidSekunder(string bruker, DayOfWeek dag)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].NormaltidSekunder(dag);
            }
        }

        public void SettNormaltidSekunder(string bruker, DayOfWeek dag, double sekunder)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].SettNormaltidSekunder(dag, sekunder);
            }
        }

        /// <summary>
        /// The lock covers only fetching the sequence from BrukerRegler; its content is whatever
        /// that class returns.
        /// </summary>
        public IEnumerable<Tuple<TimeSpan, TimeSpan>> HentTillatteTider(string bruker, DayOfWeek ukedag)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].HentTillatteTider(ukedag);
            }
        }

        public bool BonusTidBareTilTillatteTider(string bruker)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].BonusTidBareTilTillatteTider;
            }
        }

        public void SettTillattTidBonusTidBareTilTillatteTider(string bruker, bool bareTillatteTider)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].BonusTidBareTilTillatteTider = bareTillatteTider;
            }
        }

        public void SettTillattTid(string bruker, DayOfWeek ukedag, IEnumerable<Tuple<TimeSpan, TimeSpan>> tillatteIntervaller)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].SettTillattTid(ukedag, tillatteIntervaller);
            }
        }

        public IEnumerable<IKryssRegel> KryssRegler(string bruker)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].KryssRegler;
            }
        }

        public void SettKryssRegler(string bruker, IEnumerable<IKryssRegel> kryssRegler)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].SettKryssRegler(kryssRegler);
            }
        }

        /// <summary>
        /// The returned KryssRegel is the same instance handed to LeggTilKryssRegel.
        /// </summary>
        public IKryssRegel LagNyKryssRegel(string bruker)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                KryssRegel kryssRegel = new KryssRegel();
                _regler[bruker].LeggTilKryssRegel(kryssRegel);
                return kryssRegel;
            }
        }

        /// <summary>
        /// Guard used by the per-user methods; callers already hold _lock. An inactive user counts
        /// as unknown, so after SlettBruker these methods throw until LeggTilBruker reactivates the
        /// name.
        /// </summary>
        private void _sjekkAtBrukerFinnes(string bruker)
        {
            if (!_regler.ContainsKey(bruker) || !_regler[bruker].Active)
            {
                throw new UkjentBrukerException(bruker);
            }
        }

        public IEnumerable<AdvarselInfo> Advarsler(string bruker)
        {
            lock(_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].Advarsler;
            }
        }
        public void LeggTilAdvarsel(string bruker, AdvarselInfo advarsel)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].LeggTilAdvarsel(advarsel);
            }
        }
        public void SlettAdvarsel(string bruker, AdvarselInfo advarsel)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                // Deletion is passed on only if some stored warning matches on both SekunderIgjen
                // and AdvarselTekst; a warning at 300 seconds with another text leaves the list
                // untouched. Which entry SlettAdvarsel then removes is decided in BrukerRegler.
                if (_regler[bruker].Advarsler.Any(a => a.SekunderIgjen == advarsel.SekunderIgjen && a.AdvarselTekst == advarsel.AdvarselTekst))
                    _regler[bruker].SlettAdvarsel(advarsel);
            }
        }

        public OppbruktTidReaksjon HvaSkjerVedOppbruktTid(string bruker)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                return _regler[bruker].HvaSkjerVedOppbruktTid();
            }
        }

        public void SettHandlingVedOppbruktTid(string bruker, OppbruktTidReaksjon reaksjon)
        {
            lock (_lock)
            {
                _sjekkAtBrukerFinnes(bruker);
                _regler[bruker].SettHandlingVedOppbruktTid(reaksjon);
            }
        }
    }
}
