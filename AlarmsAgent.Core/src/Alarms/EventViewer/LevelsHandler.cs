/*
 * Filters Windows event log entries by a configured minimum severity. Init fills two dictionaries
 * used as sets, one keyed by EventLogEntryType and one by numeric level byte. IsValidLevel checks
 * membership and the query methods build a Level clause from the same sets. Clean empties both,
 * and must run before Init is called again, since Dictionary.Add throws on a key already present.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AlarmsAgent.Core.Alarms.EventViewer { 

    public class LevelsHandler
    {
        /// <summary>
        /// Values are always null; only the keys matter.
        /// </summary>
        private Dictionary<EventLogEntryType, string> _levels;
        private Dictionary<byte, string> _levelsNumnbers;

        private static Logger log = LogManager.GetCurrentClassLogger();

        public LevelsHandler()
        {
            _levels = new Dictionary<EventLogEntryType, string>();
            _levelsNumnbers = new Dictionary<byte, string>();
        }

        /// <summary>
        /// Case is ignored, so "warning" matches. "Warning" adds the Warning type and numbers 1 to
        /// 3, "Error" adds 1 and 2, and "Critical" adds only 1. Null, empty or other text adds no
        /// numbers, and the Error type is always added.
        /// </summary>
        public void Init(string eventLevel)
        {
            if (!string.IsNullOrEmpty(eventLevel) && string.Compare(eventLevel, "Warning", StringComparison.OrdinalIgnoreCase) == 0)
            {
                _levels.Add(EventLogEntryType.Warning, null);
                _levelsNumnbers.Add(3, null);
                _levelsNumnbers.Add(2, null);
                _levelsNumnbers.Add(1, null);
            }
            else if (!string.IsNullOrEmpty(eventLevel) && string.Compare(eventLevel, "Error", StringComparison.OrdinalIgnoreCase) == 0)
            {
                _levelsNumnbers.Add(2, null);
                _levelsNumnbers.Add(1, null);
            }
            else if (!string.IsNullOrEmpty(eventLevel) && string.Compare(eventLevel, "Critical", StringComparison.OrdinalIgnoreCase) == 0)
            {
                _levelsNumnbers.Add(1, null);
            }
            _levels.Add(EventLogEntryType.Error, null);
        }

        public bool IsValidLevel(EventLogEntryType entryType)
        {
            bool result = false;

            try
            {
                if (_levels.ContainsKey(entryType))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in IsValidLevel");
            }
            return result;
        }

        public bool IsValidLevel(byte level)
        {
            bool result = false;

            try
            {
                if (_levelsNumnbers.ContainsKey(level))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in IsValidLevel");
            }
            return result;
        }

        public string GetLevelQuery()
        {
            string result;
            // Warning is present only after Init("Warning"); any other setting gives the level 1
            // and 2 clause.
            if (_levels.ContainsKey(EventLogEntryType.Warning))
            {
                result = "(Level=1 " + " or Level=2 or Level=3)";
            }
            else
            {
                result = "(Level=1 " + " or Level=2)";
            }

            return result;
        }

        public string GetNumberLevelQuery()
        {
            string result;
            // For example, after Init("Error") the set holds 2 and 1, so the result is "(Level=1
            // or Level=2)". With no numbers at all, the result is still "(Level=1)".
            if (_levelsNumnbers.ContainsKey(3))
            {
                result = "(Level=1 " + " or Level=2 or Level=3)";
            }
            else if (_levelsNumnbers.ContainsKey(2))
            {
                result = "(Level=1 " + " or Level=2)";
            }
            else
            {
                result = "(Level=1" + ")";
            }

            return result;
        }

        /// <summary>
        /// The null-conditional calls make Clean harmless to call more than once.
        /// </summary>
        public void Clean()
        {
            _levels?.Clear();
            _levelsNumnbers?.Clear();
        }
    }
}
