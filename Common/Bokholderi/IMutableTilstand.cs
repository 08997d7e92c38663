/*
 * Write side of the per-user accounting state, extending ITilstand: adds kryss and dated extra
 * time, records use of normal and bonus time, exchanges kryss for bonus seconds, sets an optional
 * expiry date and replaces the state from a string.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Common.Bokholderi
{
	public interface IMutableTilstand : ITilstand
	{
		void LeggTilKryss(string bruker, string kategori, int antallNyeKryss);
		void LeggTilEkstratid(string bruker, DateTime dato, double sekunderSomLeggesTil);
	
		void OppdaterFraString(string annenTilstandString);

		void RegistrerBrukAvNormaltid(string bruker, double sekunder);
		void VeksleInnKryss(string bruker, IDictionary<string, int> antallKryssSomVekslesInn, double bonusTidSomLeggesTil);
		void RegistrerBrukAvBonusTid(string bruker, double sekunder);

		void SetUtloepsDato(DateTime? dt);
	}
}
