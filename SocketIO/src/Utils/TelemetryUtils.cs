/*
 * Masks ids longer than eight characters, keeping four characters at each end.
 */
namespace SocketIO.Utils
{
	public static class TelemetryUtils
	{
		public static string ScrubSocketSecretId(this string sid)
		{
			// A 10-character id becomes its first 4 characters, 2 asterisks and its last 4.
			return (sid.Length > 8) ? sid.Substring(0, 4) + new string('*', sid.Length - 8) + sid.Substring(sid.Length - 4, 4) : sid;
		}
	}
}
