/*
 * Folder names for the server's URL areas; as const values they are compiled into each caller, so
 * changing one needs those callers rebuilt.
 */
namespace CommonConfig
{
	public static class UrlFolders
	{
		public const string InternTilstandFolder = "comm";
		public const string BrukerServerFolder = "bruker";
		public const string AdminServerFolder = "";
		public const string AdjustmentsServerFolder = "adj";
		public const string RegelSetupServerFolder = "rules";
		public const string DocsServerFolder = "docs";
		public const string LogoutServerFolder = "logout";
		public const string RegisterServerFolder = "register";
	}
}
