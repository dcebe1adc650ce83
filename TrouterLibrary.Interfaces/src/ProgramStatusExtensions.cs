/*
 * True when not running or when stopping; running while stopping gives true.
 */
namespace TrouterLibrary.Interfaces
{
    public static class ProgramStatusExtensions
    {
        public static bool IsNotRunningOrStopping(this IProgramStatus status)
        {
            return !status.IsRunning || status.IsStopping;
        }
    }
}
