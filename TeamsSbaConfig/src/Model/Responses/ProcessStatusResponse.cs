/*
 * Reports a process by key and id, with its exit state, exit code and Windows error text;
 * StartTime and RunTime are non-nullable and default to DateTime.MinValue and zero.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class ProcessStatusResponse
    {
        public string ProcessKey { get; set; }   
        public int ProcessId { get; set; }
        public bool HasExited { get; set; }
        public int ExitCode { get; set; }
        public string WinErrorText { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan RunTime { get; set; }    
    }
}
