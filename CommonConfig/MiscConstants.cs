/*
 * Shared names for the service and its firewall exception rule.
 */
namespace CommonConfig
{
	public static class MiscConstants
	{
		public static string ServiceName = "TimeBreakService";
		public static string FirewallExceptionRuleName = "TimeBreakFirewallException";
	}
}
