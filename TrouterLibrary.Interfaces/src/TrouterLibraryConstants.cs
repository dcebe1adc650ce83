/*
 * Holds the library's version string as a compile-time constant.
 */
namespace TrouterLibrary.Interfaces
{
    public static class TrouterLibraryConstants
    {
        public const string Version = "0.1.5";
    }
}
