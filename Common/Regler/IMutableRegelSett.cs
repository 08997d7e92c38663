/*
 * Edits a rule set per user: adding and removing users, status, normal seconds per weekday,
 * allowed time intervals, kryss rules, warnings, the reaction to used-up time, and replacement
 * from a string.
 */
using System;
using System.Collections.Generic;

namespace Common.Regler
{
	public interface IMutableRegelSett : IRegelSett
	{
		void LeggTilBruker(string brukernavn);
		void SlettBruker(string brukernavn);
		void SettStatus(string brukernavn, BrukerStatus status);


		void SettNormaltidSekunder(string bruker, DayOfWeek dag, double sekunder);
		/// <summary>
		/// Each tuple holds two TimeSpan values describing one interval on that weekday.
		/// </summary>
		void SettTillattTid(string bruker, DayOfWeek ukedag, IEnumerable<Tuple<TimeSpan, TimeSpan>> tillatteIntervaller);
		void SettTillattTidBonusTidBareTilTillatteTider(string bruker, bool bareTillatteTider);

		void SettKryssRegler(string bruker, IEnumerable<IKryssRegel> kryssRegler);
		IKryssRegel LagNyKryssRegel(string bruker);

		void LeggTilAdvarsel(string bruker, AdvarselInfo advarsel);
		void SlettAdvarsel(string bruker, AdvarselInfo advarsel);

		void SettHandlingVedOppbruktTid(string bruker, OppbruktTidReaksjon reaksjon);

		void OppdaterFraString(string annetRegelsettString);
	}
}
