/*
 * Describes one peer by host name and port, with a status that can change; name and port are set
 * only by the constructor or by data contract deserialization.
 */
using System.Runtime.Serialization;

namespace Common.Settings
{
    [DataContract]
    public class Host
    {
        [DataMember]
        public string Hostname { get; private set; }
        [DataMember]
        public int PortNr { get; private set; }
        [DataMember]
        public HostStatus Status { get; set; }

        public Host(string hostname, int portNr, HostStatus status)
        {
            Hostname = hostname;
            PortNr = portNr;
            Status = status;
        }
    }
}
