/*
 * Loads sound resources embedded in this assembly by name, and lists the sound names on offer.
 */
using System;
using System.IO;
using System.Reflection;

namespace CommonConfig
{
	public static class Lyder
	{
		public static Stream HentLyd (string lydnavn)
		{
			try {
                return Assembly.GetExecutingAssembly().GetManifestResourceStream("CommonConfig." + lydnavn);
			} catch (Exception) {
				// Callers get null both for a missing resource and for a failed lookup.
				return null;
			}
		}

        public static string[] TilgjengeligeLyder = new string[] {
            "Cow",
            "Cuckoo",
            "Doorbell",
            "Drumroll",
            "Fanfare",
            "Gong",
        };
	}
}
