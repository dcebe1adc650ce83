using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Requests
{
    /// <summary>
    /// The full path of the .html report the script writes.
    /// </summary>
    public class HtmlReportRequest
    {
        public string Report { get; set; }
    }

    public class StartSbaServiceRequest : HtmlReportRequest
    {
    }

    public class StopSbaServiceRequest : HtmlReportRequest
    {
    }

    /// <summary>
    /// Install or uninstall of a known setup package; Force reinstalls what is installed.
    /// </summary>
    public class MsiKnownInstallRequest
    {
        public string InstallLog { get; set; }
        public bool Force { get; set; }
    }

    public class MsiInstallRequest : MsiKnownInstallRequest
    {
        public string MsiFullPath { get; set; }
        public bool Uninstall { get; set; }
        public string MsiExecExtraArgs { get; set; }
    }

    public class CuUpdateRequest
    {
        public string CuFilePath { get; set; }
        public string CuProgressFile { get; set; }
    }

    public class PerformanceCountersIntervalRequest
    {
        /// <summary>
        /// Seconds between the two samples of each counter.
        /// </summary>
        public int SampleInterval { get; set; }
    }

    public class PerformanceCountersRequest : PerformanceCountersIntervalRequest
    {
        /// <summary>
        /// Counter paths, e.g. \Processor(_Total)\% Processor Time.
        /// </summary>
        public IEnumerable<string> Counter { get; set; }
    }
}
