/*
 * Fixed request paths for the root, status, 411 and probe pages; each one starts with a slash.
 */
namespace Common.Model
{
    public static class CommonPages
    {
        public const string ROOT = "/";
        public const string STATUS_PAGE = "/status";
        public const string INFO411_PAGE = "/411";
        public const string PROBE_PAGE = "/probe";
    }
}
