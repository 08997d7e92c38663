/*
 * Per-user read access to time used today, kryss per category, bonus time exchanged and used,
 * extra time per date, an optional expiry date and a string form.
 */
using System;
using System.Collections.Generic;

namespace Common.Bokholderi
{
	public interface ITilstand
	{
		double BruktTidIDagSekunder(string bruker);
		int AntallKryss(string bruker, string kategori);
		double InnveksletBonusTidSekunder(string bruker);
		double BruktBonusTidSekunder(string bruker);
		IDictionary<DateTime, double> TilgjengeligEkstratidSekunder(string bruker);
		DateTime? GetUtloepsDato();

		string LagString();
	}
}
