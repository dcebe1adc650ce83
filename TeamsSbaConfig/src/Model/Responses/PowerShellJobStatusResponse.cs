/*
 * Reports an integer job Id with exit, error-code and success fields, and the begin time and run
 * time are nullable so they can be absent.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
   
    /// <summary>
    /// PowerShell job status
    /// </summary>
    public class PowerShellJobStatusResponse
    {
        public int Id { get; set; }
        public bool HasExited { get; set; }
        public int ErrorCode { get; set; }
        public bool Success { get; set; }
        public DateTime? PSBeginTime { get; set;}
        public TimeSpan? PSRunTime { get; set; }
    }
}
