/*
 * One-letter page names for allocate, health, forward and quick connect, with no leading slash.
 */
namespace Common.Model
{
	public static class ServicePage
	{
		public const string ALLOCATE_PAGE = "a";

		public const string HEALTH_PAGE = "h";

		public const string FORWARD_PAGE = "f";

        public const string QUICK_CONNECT_PAGE = "c";
    }
}
