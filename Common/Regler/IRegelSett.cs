/*
 * Per-user read access to the rule set, along with the statuses a user can have and the reactions
 * available when time is used up.
 */
using System;
using System.Collections.Generic;

namespace Common.Regler
{
	public interface IRegelSett
	{
		IEnumerable<string> Brukere { get; }

		/// <summary>
		/// Returns one of the three BrukerStatus values declared below.
		/// </summary>
		BrukerStatus GetStatus(string bruker);
		double NormaltidSekunder(string bruker, DayOfWeek dag);
		IEnumerable<Tuple<TimeSpan, TimeSpan>> HentTillatteTider(string bruker, DayOfWeek ukedag);
		IEnumerable<IKryssRegel> KryssRegler(string bruker);
		bool BonusTidBareTilTillatteTider(string bruker);

		string LagString();

		IEnumerable<AdvarselInfo> Advarsler(string bruker);
		OppbruktTidReaksjon HvaSkjerVedOppbruktTid(string bruker); 
	}


	public enum BrukerStatus
	{
		Regular,
		Blocked,
		Unlimited
	}


	public enum OppbruktTidReaksjon
	{
		LoggAv,
		LockSession,
		Ingenting
	}
}
