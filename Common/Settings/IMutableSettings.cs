/*
 * Write side of the settings: other hosts, connection status per host, rejected hosts, a hashed
 * password and replacement from a string; HostStatus lists the connection outcomes.
 */
using System.Collections.Generic;

namespace Common.Settings
{
	public interface IMutableSettings : ISettings
	{
		void SettOtherHosts(IEnumerable<Host> hosts);
		void SettHostStatus(string hostname, HostStatus status);
		void SettHostRejected(string hostname);
		void SettHashedPassord(string hashedPassord);
		void OppdaterFraString(string annenSettingString);
	}

	public enum HostStatus
	{
		Ok,
		ParseError,
		ConnectionRefused,
		PasswordError,
		NoConnection,
		Unknown
	}
}
