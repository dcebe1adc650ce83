// Stand-in for Microsoft.R9.Extensions.Logging (R9): the property list that generated log methods
// fill and hand to ILogger.Log as the state, and the attribute of log methods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Microsoft.R9.Extensions.Logging
{
    /// <summary>Receives the properties a type adds to a log record.</summary>
    public interface ILogPropertyCollector
    {
        void Add(string propertyName, object propertyValue);
    }

    /// <summary>The properties of one log record; pooled, so a log call allocates none.</summary>
    public sealed class LogMethodHelper : List<KeyValuePair<string, object>>, ILogPropertyCollector
    {
        private static readonly ConcurrentBag<LogMethodHelper> _pool = new ConcurrentBag<LogMethodHelper>();

        /// <summary>Prefix of the properties added through <see cref="ILogPropertyCollector"/> (the parameter they came from).</summary>
        public string ParameterName { get; set; } = string.Empty;

        public static LogMethodHelper GetHelper()
        {
            return _pool.TryTake(out LogMethodHelper helper) ? helper : new LogMethodHelper();
        }

        public static void ReturnHelper(LogMethodHelper helper)
        {
            helper.Clear();
            helper.ParameterName = string.Empty;
            _pool.Add(helper);
        }

        public void Add(string propertyName, object propertyValue)
        {
            string name = string.IsNullOrEmpty(ParameterName) ? propertyName : ParameterName + "_" + propertyName;
            Add(new KeyValuePair<string, object>(name, propertyValue));
        }

        public override string ToString()
        {
            return string.Join(", ", this);
        }
    }

    /// <summary>Marks a partial method whose body logs the message (written beside it).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LogMessageAttribute : Attribute
    {
        public LogMessageAttribute(int eventId, LogLevel level, string message)
        {
            EventId = eventId;
            Level = level;
            Message = message;
        }

        public int EventId { get; }

        public LogLevel Level { get; }

        public string Message { get; }
    }
}
