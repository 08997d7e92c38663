/*
 * Plain data for one warning: a remaining-seconds threshold, a text and a sound name.
 */
namespace Common.Regler
{
  public class AdvarselInfo
  {
    public double SekunderIgjen { get; set; }
    public string AdvarselTekst { get; set; }
    public string AdvarselLyd { get; set; }
  }
}
