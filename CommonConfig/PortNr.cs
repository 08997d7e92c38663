/*
 * Stores the port number as text in the data folder; reads fall back to DefaultPortNr on any
 * error, such as a missing file or non-numeric text.
 */
using System;
using System.IO;

namespace CommonConfig
{
	public static class PortNr
	{
		public static readonly int DefaultPortNr = 8888;

		public static int GetCurrentPortNr ()
		{
			try {
				string portNr = File.ReadAllText(Paths.PathToPortNrFile);
				return int.Parse(portNr);
			}
			catch (Exception) {
				return DefaultPortNr;
			}
		}

		public static void SetPortNr (int portnr)
		{
			File.WriteAllText(Paths.PathToPortNrFile, portnr.ToString());
			File.WriteAllText(Paths.PathToSettingsPageUrlFile, "CreateObject(\"WScript.Shell\").Run(\"http://127.0.0.1:" + portnr + "\")");
		}
	}
}
