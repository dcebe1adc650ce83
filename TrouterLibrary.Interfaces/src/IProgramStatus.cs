/*
 * Reports whether the program is running and whether it is stopping.
 */
namespace TrouterLibrary.Interfaces
{
    public interface IProgramStatus
    {
        bool IsRunning { get; }
        bool IsStopping { get; }
    }
}
