/*
 * Read side of the settings: other hosts, hashed password, a change check against a string, and a
 * string form.
 */
using System.Collections.Generic;

namespace Common.Settings
{
	public interface ISettings
	{
		IEnumerable<Host> GetOtherHosts();

		string GetHashedPassord();

		bool NoenEndringer(string annetSettingsObjekt);

		string LagString();
	}
}
