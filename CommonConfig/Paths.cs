using System;
using System.IO;

namespace CommonConfig
{
	public static class Paths
	{
        /// <summary>
        /// Everything lives in the all-users application data folder, so every account and the
        /// service share one copy.
        /// </summary>
        private static readonly string DataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TimeBreak");
        public static readonly string PathToDBFile = Path.Combine(DataFolderPath, "state.dat");
        internal static readonly string PathToPortNrFile = Path.Combine(DataFolderPath, "port.txt");
        /// <summary>
        /// SetPortNr rewrites this file, so it always points at the most recently stored port.
        /// </summary>
        internal static readonly string PathToSettingsPageUrlFile = Path.Combine(DataFolderPath, "settingspage.vbs");   // vbs script that starts a web browser pointed at the settings page
	}
}
