/*
 * Keeps bookkeeping state as one MaskinOversikt per machine name, serialized to and from an XML
 * string with DataContractSerializer so it can be exchanged. Every write goes to the entry for the
 * machine named at construction, while every read sums or merges over all entries, so totals cover
 * every machine whose state has been merged in. OppdaterFraString parses another instance's
 * string, creates any missing machine entries, hands each merge to MaskinOversikt and combines the
 * expiry dates. Apart from the constructor, every method that touches the dictionary holds the
 * private lock, and so does serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;


namespace Common.Bokholderi
{
  [XmlInclude(typeof(MaskinOversikt))]
  [KnownType(typeof(MaskinOversikt))]
  [KnownType(typeof(BrukerOversikt))]
  [DataContract]
  class SerializableTilstand : IMutableTilstand
  {
    /// <summary>
    /// Name of the local machine; the key whose MaskinOversikt receives every write made through
    /// this instance.
    /// </summary>
    [DataMember]
    string _denneMaskinen;

    /// <summary>
    /// One overview per machine name; the local entry is created in the constructor, and entries
    /// for other machines arrive only through OppdaterFraString.
    /// </summary>
    [DataMember]
    Dictionary<string, MaskinOversikt> MaskinOversikter;

    /// <summary>
    /// Expiry date, set to 30 days after construction; merging can only move it earlier or clear it
    /// to null, never later and never from null back to a value.
    /// </summary>
    [DataMember]
    DateTime? _utloepsdato;

    #region Initiering og serialisering

    /// <summary>
    /// Not a data member, so it is absent after deserialization and has to be recreated by
    /// _onDeserializing.
    /// </summary>
    object _lock;

    public SerializableTilstand(string denneMaskinen)
    {
      _init();

      _utloepsdato = DateTime.Now + TimeSpan.FromDays(30);
      _denneMaskinen = denneMaskinen;
      MaskinOversikter = new Dictionary<string, MaskinOversikt>();
      MaskinOversikter[_denneMaskinen] = new MaskinOversikt();
    }

    private void _init()
    {
      _lock = new object();
    }

    /// <summary>
    /// DataContractSerializer does not run the constructor, so without this hook _lock would stay
    /// null and every locked method would throw on a deserialized instance.
    /// </summary>
    [OnDeserializing]
    private void _onDeserializing(StreamingContext c)
    {
      _init();
    }

    /// <summary>
    /// Parses a string produced by LagString; malformed XML makes ReadObject throw, and nothing
    /// here catches it.
    /// </summary>
    public static SerializableTilstand FromStringXML(string xml)
    {
      var ser = new DataContractSerializer(typeof (SerializableTilstand));
      return (SerializableTilstand) ser.ReadObject(XmlReader.Create(new StringReader(xml)));
    }

    public string LagString()
    {
      var ser = new DataContractSerializer(typeof(SerializableTilstand));
      
      var sb = new StringBuilder();
      using (var writer = XmlWriter.Create(sb))
      {
        // The lock keeps other threads from changing the dictionary while WriteObject walks it,
        // which could otherwise throw or capture a half-updated state.
        lock (_lock)
        {
          ser.WriteObject(writer, this);
          writer.Flush();
        }
      }

      return sb.ToString();
    }
    
    #endregion

    #region Tjenester for klientsystemet

    #region Oppdatering fra en annen Tilstand-instans

    public DateTime? GetUtloepsDato()
    {
      return _utloepsdato;
    }

    public void SetUtloepsDato(DateTime? dt)
    {
      _utloepsdato = dt;
    }

    public void OppdaterFraString(string annenTilstandString)
    {
      lock (_lock)
      {
        // The whole merge runs under the lock, so no reader sees some machines updated and others
        // not; a parse failure throws before anything changes.
        var annenSerializableTilstand = FromStringXML(annenTilstandString);
        _oppdaterUtloepsDato(annenSerializableTilstand);
        foreach (var maskinNavn in annenSerializableTilstand.MaskinOversikter.Keys)
        {
          _oppdaterMaskinFraAnnetOversiktObjekt(annenSerializableTilstand, maskinNavn);
        }
      }
    }
    
    /// <summary>
    /// A null on the other side clears ours, a null on our side stays null, and with both set the
    /// earlier wins, e.g. ours in 30 days and theirs in 10 gives 10.
    /// </summary>
    private void _oppdaterUtloepsDato(SerializableTilstand annenSerializableTilstand)
    {
      var annenUtloepsDato = annenSerializableTilstand.GetUtloepsDato();
      if (!annenUtloepsDato.HasValue)
      {
        SetUtloepsDato(null);
      }
      else
      {
        if (GetUtloepsDato().HasValue)
        {
          if (annenSerializableTilstand.GetUtloepsDato() < GetUtloepsDato())
            SetUtloepsDato(annenSerializableTilstand.GetUtloepsDato());
        }
      }
    }

    /// <summary>
    /// Creates an empty entry for a machine seen for the first time, so the merge always has a
    /// target; the merge rule itself belongs to MaskinOversikt.
    /// </summary>
    private void _oppdaterMaskinFraAnnetOversiktObjekt(SerializableTilstand annenSerializableTilstand, string maskinNavn)
    {
      if (!MaskinOversikter.ContainsKey(maskinNavn))
      {
        MaskinOversikter[maskinNavn] = new MaskinOversikt();
      }
      
      MaskinOversikter[maskinNavn].OppdaterFraAnnetOversiktObjekt(annenSerializableTilstand.MaskinOversikter[maskinNavn]);
    }

    #endregion


    #region KryssMedTid

    /// <summary>
    /// Adds each category count from kryss into result, starting missing keys at zero, e.g. {a:2}
    /// plus {a:1, b:3} gives {a:3, b:3}.
    /// </summary>
    private static void _leggTilKryss(Dictionary<string, int> result, IDictionary<string, int> kryss)
    {
      foreach (var s in kryss.Keys)
      {
        if (!result.ContainsKey(s)) result[s] = 0;
        result[s] += kryss[s];
      }
    }

    #region KryssInnveksling

    /// <summary>
    /// Sums today's normal-time use for the user across every machine's entry, not only the local
    /// one.
    /// </summary>
    public double BruktTidIDagSekunder(string bruker)
    {
      lock (_lock)
      {
        return MaskinOversikter.Values.Sum(mo => mo.BruktNormalTidIDag(bruker));
      }
    }

    /// <summary>
    /// Writes only into the local entry; other machines' use reaches the totals only once their
    /// state is merged in.
    /// </summary>
    public void RegistrerBrukAvNormaltid(string bruker, double sekunder)
    {
      lock (_lock)
      {
        MaskinOversikter[_denneMaskinen].RegistrerBrukAvNormalTid(bruker, sekunder);
      }
    }

    /// <summary>
    /// Builds a new dictionary on each call, so callers can change the result without touching
    /// stored counts.
    /// </summary>
    public IDictionary<string, int> AntallKryss(string bruker)
    {
      lock (_lock)
      {
        var result = new Dictionary<string, int>();
        foreach (var kryssmedtid in MaskinOversikter.Values.Select(maskinOversikt => maskinOversikt.AntallKryss(bruker)))
        {
          _leggTilKryss(result, kryssmedtid);
        }

        return result;
      }
    }

    public int AntallKryss(string bruker, string kategori)
    {
      lock (_lock)
      {
        return MaskinOversikter.Values.Sum(maskinOversikt => maskinOversikt.AntallKryss(bruker, kategori));
      }
    }

    public void LeggTilKryss(string bruker, string kategori, int antallNyeKryss)
    {
      lock (_lock)
      {
        MaskinOversikter[_denneMaskinen].RegistrerKryss(bruker, kategori, antallNyeKryss);
      }
    }
    #endregion


    #region KryssBonusTidInnveksling

    public double InnveksletBonusTidSekunder(string bruker)
    {
      lock (_lock)
      {
        return MaskinOversikter.Values.Sum(mo => mo.InnveksletBonusTidSekunder(bruker));
      }
    }

    public void VeksleInnKryss(string bruker, IDictionary<string, int> antallKryssSomVekslesInn, double bonusTidSomLeggesTil)
    {
      lock (_lock)
      {
        MaskinOversikter[_denneMaskinen].VeksleInnKryss(bruker, antallKryssSomVekslesInn, bonusTidSomLeggesTil);
      }
    }

    public double BruktBonusTidSekunder(string bruker)
    {
      lock (_lock)
      {
        return MaskinOversikter.Values.Sum(mo => mo.TotaltBruktBonusTid(bruker));
      }
    }

    public void RegistrerBrukAvBonusTid(string bruker, double sekunder)
    {
      lock (_lock)
      {
        MaskinOversikter[_denneMaskinen].RegistrerBrukAvBonusTid(bruker, sekunder);
      }
    }
    #endregion
    #endregion

    #region Ekstratid
    /// <summary>
    /// Groups extra-time entries from all machines by exact DateTime key and sums their seconds.
    /// </summary>
    public IDictionary<DateTime, double> TilgjengeligEkstratidSekunder(string bruker)
    {
      lock (_lock)
      {
        var ets = MaskinOversikter.Values.SelectMany(mo => mo.HentEkstratid(bruker));
        var result = new Dictionary<DateTime, double>();
        foreach (var et in ets)
        {
          if (!result.ContainsKey(et.Dato)) result[et.Dato] = 0;
          result[et.Dato] += et.EkstraSekunder;
        }
        // Loops over a copy of the keys because removing from a dictionary while enumerating it
        // would throw; dates whose entries sum to exactly 0 are dropped.
        foreach (var d in result.Keys.ToList())
        {
          if (result[d] == 0) result.Remove(d);
        }
        
        return result;
      }
    }

    /// <summary>
    /// Caps the total for a date at 24 hours, e.g. 20 h already plus 6 h asked gives 4 h added. The
    /// cap is read under the same lock as the booking, and the seconds are truncated to int.
    /// </summary>
    public void LeggTilEkstratid(string bruker, DateTime dato, double sekunderSomLeggesTil)
    {
      lock (_lock)
      {
        // Calls the public reader while already holding _lock, which works because a C# lock is
        // re-entrant on the same thread; dato is matched by exact DateTime equality, so the same
        // day with another time of day is a separate key.
        var etg = TilgjengeligEkstratidSekunder(bruker);
        double allerede = 0;
        if (etg.ContainsKey(dato))
        {
          allerede = etg[dato];
        }
        if (allerede + sekunderSomLeggesTil > 24*3600) sekunderSomLeggesTil = 24*3600 - allerede;

        var et = Ekstratid.LagNy(dato, (int) sekunderSomLeggesTil);
        MaskinOversikter[_denneMaskinen].LeggTilEkstratid(bruker, et);
      }
    }

    #endregion



    #endregion
  }
}
