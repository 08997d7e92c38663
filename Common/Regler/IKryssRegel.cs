/*
 * A rule: required kryss per category and the bonus seconds it grants.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Common.Regler
{
	public interface IKryssRegel
	{
		IDictionary<string, int> KrevdAntallKryss { get; }
		double BonusTidSekunder { get; set; }
	}
}
