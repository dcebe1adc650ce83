// Stand-in for the CERTCLILib interop types (certcli.dll, the certification authority client of Windows). Only
// the COM interface is here: the code activates the class by its CLSID, which COM interop can't do on Linux.

namespace CERTCLILib
{
    /// <summary>The configured certification authorities, enumerated from Reset.</summary>
    public interface CCertConfig
    {
        /// <summary>Goes back to the Index-th authority; returns how many there are.</summary>
        int Reset(int Index);

        /// <summary>Moves to the next authority; -1 after the last.</summary>
        int Next();

        /// <summary>The current authority as "host\CA name".</summary>
        string GetConfig(int Flags);
    }
}
