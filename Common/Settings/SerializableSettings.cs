/*
 * Holds the shared settings (a host list, a hashed password and the time of the last manual edit
 * or merge) and converts them to and from XML with DataContractSerializer. SettOtherHosts adds the
 * local machine to the host list. OppdaterFraString merges another copy only when its timestamp is
 * newer: hosts from the other copy replace local ones with the same name, hosts found only here
 * are kept, and the timestamp either moves to now or takes the other copy's value. Host names are
 * compared without regard to case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using CommonConfig;

namespace Common.Settings
{
    [DataContract]
    internal class SerializableSettings : IMutableSettings 
    {
        [DataMember]        
        private List<Host> _hosts = new List<Host>();
        
        [DataMember]
        private String _hashedPassord = "";
        /// <summary>
        /// Compared between copies to choose the newer one; it stays DateTime.MinValue until the
        /// first SettOtherHosts or merge, so any edited copy counts as newer than a fresh one.
        /// </summary>
        [DataMember]
        private DateTime _timeOfLastManualEditOrMerge;
        private Object _lock;

        public SerializableSettings()
        {            
            _init();
        }

        private void _init()
        {
            _lock = new Object();
        }

        [OnDeserializing]
        private void _onDeserializing(StreamingContext c)
        {
            _init();
        }

        public IEnumerable<Host> GetOtherHosts()
        {
            lock (_lock)
            {
                // Leaves out the local machine by name and any host with port 0, and returns a
                // list copy made under the lock.
                return _hosts.Where(host => !_hostnameEqual(host.Hostname, Environment.MachineName)).Where(host => host.PortNr != 0).ToList();
            }
        }

        public void SettOtherHosts(IEnumerable<Host> hosts)
        {
            lock (_lock)
            {
                _timeOfLastManualEditOrMerge = DateTime.Now;
                _hosts = new List<Host>(hosts);
                // If the input already names this machine, both entries are kept, and
                // GetOtherHosts hides both of them.
                _hosts.Add(new Host(Environment.MachineName, PortNr.GetCurrentPortNr(), HostStatus.Ok));
            }
        }

        public void SettHostStatus(string hostname, HostStatus status)
        {
            var host = _hosts.FirstOrDefault((h => _hostnameEqual(h.Hostname, hostname)));
            if (host != null) 
                host.Status = status;
        }

        public void SettHostRejected(string hostname)
        {
            lock (_lock)
            {
                _hosts.RemoveAll(h => _hostnameEqual(h.Hostname, hostname));
            }
        }


        public string GetHashedPassord()
        {
            lock (_lock)
            {
                return _hashedPassord;
            }
        }

        public void SettHashedPassord(string hashedPassord)
        {
            lock (_lock)
            {
                _hashedPassord = hashedPassord;
            }
        }

        /// <summary>
        /// True only when the other copy's timestamp is later; equal times count as no change.
        /// </summary>
        public bool NoenEndringer(string annenSettingsString)
        {
            SerializableSettings annenSettObjektet = FromStringXML(annenSettingsString);
            return annenSettObjektet._timeOfLastManualEditOrMerge > _timeOfLastManualEditOrMerge;
        }

        public string LagString()
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SerializableSettings));

            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                lock (_lock)
                {
                    serializer.WriteObject(writer, this);
                    writer.Flush();
                }
            }
            return sb.ToString();
        }

        public void OppdaterFraString(string annenSettingString)
        {
            SerializableSettings annenSettObjektet = FromStringXML(annenSettingString);
            lock (_lock)
            {                
                // Only the hosts are merged; the password is never taken from the other copy.
                if (annenSettObjektet._timeOfLastManualEditOrMerge > _timeOfLastManualEditOrMerge)
                {
                    _oppdaterHosts(annenSettObjektet);
                }
            }
        }

        private void _oppdaterHosts(SerializableSettings annetSettObjekt)
        {
            // Must be worked out before the merge, because afterwards every local host is in the
            // other copy's list and the answer would always be false.
            bool denneHarInfoDenAndreIkkeHar = _sjekkOmDenneHarInfoDenAndreIkkeHar(annetSettObjekt);

            _settInnAllInfoFraAnnetObjekt(annetSettObjekt);

            // If local-only hosts survived, the merged list differs from both copies and is
            // stamped now, so peers see it as newer; otherwise the list equals the other copy's
            // and takes over its timestamp.
            if (denneHarInfoDenAndreIkkeHar)
                _timeOfLastManualEditOrMerge = DateTime.Now;
            else
                _timeOfLastManualEditOrMerge = annetSettObjekt._timeOfLastManualEditOrMerge;
        }

        private bool _sjekkOmDenneHarInfoDenAndreIkkeHar(SerializableSettings annetSettObjekt)
        {
            return _hosts.Any(h => !annetSettObjekt._hosts.Any(h2 => _hostnameEqual(h.Hostname, h2.Hostname)));
        }

        private void _settInnAllInfoFraAnnetObjekt(SerializableSettings annetSettObjekt)
        {
            // Example: local hosts [A, B] and other hosts [b, C] give [A, b, C]; A is kept, B is
            // replaced by the other copy's b, and C is added.
            _hosts =
                _hosts.Where(
                    (h => !annetSettObjekt._hosts.Any(h2 => _hostnameEqual(h.Hostname, h2.Hostname)))
                    // Over er alle elementer som den siste ikke inneholder. 
                    ).Concat(annetSettObjekt._hosts)
                    // Slår sammen alle elementer som den andre ikke hadde med hele listen den andre har, og får dermed et utdrag av denne + hele den andre
                    .ToList();
        }

        private static bool _hostnameEqual(string name, string hostname)
        {
            // A null name makes the Equals call throw NullReferenceException.
            return name.Equals(hostname, StringComparison.InvariantCultureIgnoreCase);
        }

        public static SerializableSettings FromStringXML(string xml)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SerializableSettings));
            return (SerializableSettings)serializer.ReadObject(XmlReader.Create(new StringReader(xml)));
        }
    }
}
