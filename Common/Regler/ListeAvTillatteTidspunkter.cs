/*
 * Stores a weekday's time windows as a sorted list in which overlapping or touching windows are
 * merged into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Common.Regler
{
  [DataContract]
  class ListeAvTillatteTidspunkter
  {
    [DataMember]
    List<TillattTidsIntervall> _tillatteIntervaller;

    internal IEnumerable<Tuple<TimeSpan, TimeSpan>> HentTillatteTider()
    {
      return _tillatteIntervaller.Select(ti => Tuple.Create(ti.StartTid, ti.SluttTid));
    }

    /// <summary>
    /// Sorts by start, then extends the current window while the next one starts at or before its
    /// end, e.g. 8-10, 9-12, 12-13, 14-15 becomes 8-13 and 14-15; each call replaces the previous
    /// list.
    /// </summary>
    internal void SettTillattTid(IEnumerable<Tuple<TimeSpan, TimeSpan>> tillatteIntervaller)
    {
      _tillatteIntervaller = new List<TillattTidsIntervall>();
      TillattTidsIntervall nyeste = null;


      foreach (var ti in tillatteIntervaller.OrderBy(tpl => tpl.Item1))
      {
        if (nyeste == null)
        {
          nyeste = new TillattTidsIntervall() { StartTid = ti.Item1, SluttTid = ti.Item2 };
        }
        else
        {
          if (ti.Item1 <= nyeste.SluttTid)
          {
            if (ti.Item2 > nyeste.SluttTid)
            {
              nyeste.SluttTid = ti.Item2;
            }
          }
          else
          {
            _tillatteIntervaller.Add(nyeste);
            nyeste = new TillattTidsIntervall() { StartTid = ti.Item1, SluttTid = ti.Item2 };
          }
        }
      }
      // Adds the last open window; with empty input nothing was opened, so the list stays empty.
      if (nyeste != null)
        _tillatteIntervaller.Add(nyeste);
    }
  }
}
