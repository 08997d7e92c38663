/*
 * Holds one user's rules: an active flag, a status, daily normal-time seconds and allowed time
 * windows per weekday, count-based rules, warnings and the reaction when time runs out. All fields
 * are DataContract members, so the whole object round-trips through serialization. Every setter
 * and mutator stamps _lastChanged with the current time, which LastChanged exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Common.Regler
{
  [DataContract]
  [KnownType(typeof(KryssRegel))]
  class BrukerRegler
  {
    #region Lagring

    [DataMember]
    private bool _active;

    [DataMember]
    private DateTime _lastChanged;

    [DataMember]
    private BrukerStatus _status;

    [DataMember]
    private Dictionary<DayOfWeek, double> _normaltidSekunder;

    [DataMember]
    private Dictionary<DayOfWeek, ListeAvTillatteTidspunkter> _tillatteTider;

    [DataMember]
    private bool _bonusTidBareTilTillatteTider;

    [DataMember]
    private List<IKryssRegel> _kryssRegler;

    [DataMember]
    private List<AdvarselInfo> _advarsler;

    [DataMember]
    private OppbruktTidReaksjon _oppbruktTidReaksjon;
    #endregion


    /// <summary>
    /// Defaults for a new user: active, 3600 seconds of normal time and the full 0:00 to 24:00
    /// window on every weekday, no count rules, one warning at 300 seconds left, and LoggAv;
    /// DataContractSerializer does not run this constructor, so a deserialized instance holds only
    /// what was stored.
    /// </summary>
    public BrukerRegler()
    {
      _active = true;
      // MinValue marks rules never changed since creation; any later change stores a real time.
      _lastChanged = DateTime.MinValue;
      _normaltidSekunder = new Dictionary<DayOfWeek, double>();
      _tillatteTider = new Dictionary<DayOfWeek, ListeAvTillatteTidspunkter>();
      
      foreach (DayOfWeek dag in Enum.GetValues(typeof(DayOfWeek)))
      {
        _normaltidSekunder[dag] = 3600;
        _tillatteTider[dag] = new ListeAvTillatteTidspunkter();
        _tillatteTider[dag].SettTillattTid(new[] { Tuple.Create(new TimeSpan(0,0,0), new TimeSpan(24,0,0)) });
      }

      _kryssRegler = new List<IKryssRegel>();

      _advarsler = new List<AdvarselInfo>();
      _advarsler.Add(new AdvarselInfo() { SekunderIgjen = 5*60, AdvarselTekst = "Five minutes remaining!", AdvarselLyd = "Fanfare" });

      _oppbruktTidReaksjon = OppbruktTidReaksjon.LoggAv;

    }


    #region Aktiv - hvorvidt denne tabellen skal brukes eller ikke

    internal bool Active
    {
      get { return _active; }
      set { _active = value; _lastChanged = DateTime.Now; }
    }

    internal DateTime LastChanged
    {
      get { return _lastChanged; }
    }

    internal BrukerStatus Status
    {
      get
      {
        return _status;
      }
      set
      {
        _status = value; _lastChanged = DateTime.Now;
      }
    }
    #endregion


    #region Normaltid og nullstillingstid

    /// <summary>
    /// A weekday with no entry counts as 0 seconds instead of throwing.
    /// </summary>
    internal double NormaltidSekunder(DayOfWeek dag)
    {
      if (_normaltidSekunder.ContainsKey(dag))
      {
        return _normaltidSekunder[dag];
      }
      return 0;
    }

    internal void SettNormaltidSekunder(DayOfWeek dag, double sekunder)
    {
      _normaltidSekunder[dag] = sekunder;
      _lastChanged = DateTime.Now;
    }

    #endregion

    #region Tillatte tidspunkter

    /// <summary>
    /// A weekday with no entry yields an empty sequence, meaning no allowed window.
    /// </summary>
    internal IEnumerable<Tuple<TimeSpan, TimeSpan>> HentTillatteTider(DayOfWeek ukedag)
    {
      if (!_tillatteTider.ContainsKey(ukedag))
        return Enumerable.Empty<Tuple<TimeSpan, TimeSpan>>();

      return _tillatteTider[ukedag].HentTillatteTider();
    }

    public bool BonusTidBareTilTillatteTider
    {
      get { return _bonusTidBareTilTillatteTider; }
      set { _bonusTidBareTilTillatteTider = value; _lastChanged = DateTime.Now; }
    }

    /// <summary>
    /// Replaces the day's windows rather than adding to them; overlapping input is merged by
    /// ListeAvTillatteTidspunkter.
    /// </summary>
    internal void SettTillattTid(DayOfWeek ukedag, IEnumerable<Tuple<TimeSpan, TimeSpan>> tillatteIntervaller)
    {
      if (!_tillatteTider.ContainsKey(ukedag))
      {
        _tillatteTider[ukedag] = new ListeAvTillatteTidspunkter();
      }
      _tillatteTider[ukedag].SettTillattTid(tillatteIntervaller);

      _lastChanged = DateTime.Now;
    }

    #endregion

    #region Kryssregler

    internal IEnumerable<IKryssRegel> KryssRegler
    {
      get { return _kryssRegler; }
    }

    internal void LeggTilKryssRegel(IKryssRegel kryssRegel)
    {
      _kryssRegler.Add(kryssRegel);
      _lastChanged = DateTime.Now;
    }

    /// <summary>
    /// ToList copies the input, so later changes to the caller's sequence do not reach these rules.
    /// </summary>
    internal void SettKryssRegler(IEnumerable<IKryssRegel> kryssRegler)
    {
      _kryssRegler = kryssRegler.ToList();
      _lastChanged = DateTime.Now;
    }
    #endregion

    #region Advarsler

    internal IEnumerable<AdvarselInfo> Advarsler
    {
      get { return _advarsler; }
    }

    internal void LeggTilAdvarsel(AdvarselInfo advarsel)
    {
      _advarsler.Add(advarsel);
      _lastChanged = DateTime.Now;
    }

    internal void SlettAdvarsel(AdvarselInfo advarsel)
    {
      // Matches on SekunderIgjen and AdvarselTekst only, ignoring the sound, and removes every
      // match, so duplicates go together.
      _advarsler.RemoveAll(a => a.SekunderIgjen == advarsel.SekunderIgjen && a.AdvarselTekst == advarsel.AdvarselTekst);
      _lastChanged = DateTime.Now;
    }

    #endregion

    #region Handling ved oppbrukt tid

    public OppbruktTidReaksjon HvaSkjerVedOppbruktTid()
    {
      return _oppbruktTidReaksjon;
    }

    public void SettHandlingVedOppbruktTid(OppbruktTidReaksjon reaksjon)
    {
      _oppbruktTidReaksjon = reaksjon;
      _lastChanged = DateTime.Now;
    }

    #endregion
  }
}
