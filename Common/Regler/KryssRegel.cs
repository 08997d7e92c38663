/*
 * Serializable rule pairing a per-category count table with a bonus-seconds value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.Regler
{
  [DataContract]
  class KryssRegel : IKryssRegel
  {
    [DataMember]
    Dictionary<string, int> _krevdAntallKryss;

    public KryssRegel()
    {
      _krevdAntallKryss = new Dictionary<string, int>();
    }

    /// <summary>
    /// Returns the live dictionary; with no setter, callers fill it in place.
    /// </summary>
    public IDictionary<string, int> KrevdAntallKryss
    {
      get { return _krevdAntallKryss; }
    }

    [DataMember]
    public double BonusTidSekunder { get; set; }
  }
}
