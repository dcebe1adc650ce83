using System;

namespace TrouterLibrary.Trouter
{
    /// <summary>
    /// user status during the application run time.
    /// These fields are updated over and over again
    /// during the application run time.
    /// </summary>
    public interface IAllStats
    {
        /// <summary>
        /// Start time of the application run that these stats cover.
        /// </summary>
        DateTime GetStartTime();

        /// <summary>
        /// detail information in indented Json format.
        /// </summary>
        string ToIndentedJson();
    }
}
