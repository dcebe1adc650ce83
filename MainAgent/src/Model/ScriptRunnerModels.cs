/*
 * Plain data carriers with no behavior of their own. The script response types share log
 * collections, an integer error result and an error message through an abstract base. They differ
 * only in how results come back: no result, a sequence of name-to-value dictionaries, one typed
 * value, or a typed sequence. The process status type is a snapshot of one process, with its exit
 * state, timing and two raw handles.
 */
using System;
using System.Collections.Generic;

namespace MainAgent.Model
{
    /// <summary>
    /// Internal to the assembly, unlike the other types here, which are public.
    /// </summary>
    class EmailMsgParts
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string[] Recips { get; set; }
        public string AttachmentPath { get; set; }
    }
    public class ProcessStatusResponse
    {
        public string ProcessKey { get; set; }
        public int ProcessId { get; set; }
        public bool HasExited { get; set; }
        public int ExitCode { get; set; }
        public string WinErrorText { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan RunTime { get; set; }
        public IntPtr StdInHandle { get; set; }
        public IntPtr StdOutWriteHandle { get; set; }
    }

    public class ScriptLogs
    {
        public IEnumerable<string> Errors { get; set; }
        public IEnumerable<string> Warnings { get; set; }
        public IEnumerable<string> Verbose { get; set; }
    }

    /// <summary>
    /// Abstract, so a response is always one of the four derived shapes below, each carrying the
    /// same log and error fields.
    /// </summary>
    public abstract class ScriptResponseBase
    {
        public ScriptLogs ScriptLogs { get; set; }
        public int ErrorResult { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ScriptResponseNoResult : ScriptResponseBase
    {
    }

    public class ScriptResponseProperties : ScriptResponseBase
    {
        /// <summary>
        /// Each dictionary holds one result item, keyed by property name with untyped values, so
        /// callers must cast what they read.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> ResultProperties { get; set; }
    }

    public class ScriptSingleResponse<T> : ScriptResponseBase
    {
        public T Result { get; set; }
    }

    public class ScriptMultiResponse<T> : ScriptResponseBase
    {
        public IEnumerable<T> Results { get; set; }
    }
}
