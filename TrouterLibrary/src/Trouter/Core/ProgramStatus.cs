/*
 * Holds two independently settable flags; nothing here keeps them mutually exclusive.
 */
namespace TrouterLibrary.Trouter.Core
{
    using TrouterLibrary.Interfaces;

    public class ProgramStatus : IProgramStatus
    {
        public bool IsRunning { get; set; }

        public bool IsStopping { get; set; }
    }
}
