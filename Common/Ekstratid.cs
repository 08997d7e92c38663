/*
 * An extra-time grant holding a date, a number of extra seconds and a Guid that LagNy creates
 * anew. The merge in EkstratidOversikt uses that Guid to recognize a grant it already holds.
 */
using System;
using System.Runtime.Serialization;

namespace Common
{
    [DataContract]
    public class Ekstratid
    {
        [DataMember]
        public Guid Guid { get; private set; }
        [DataMember]
        public DateTime Dato { get; private set; }
        [DataMember]
        public int EkstraSekunder { get; private set; }

        private Ekstratid() { }

        public static Ekstratid LagNy(DateTime dato, int ekstraSekunder)
        {
            return new Ekstratid() { Guid = Guid.NewGuid(), Dato = dato, EkstraSekunder = ekstraSekunder };
        }
    }
}
