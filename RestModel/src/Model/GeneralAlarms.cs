/*
 * Wraps a list of general alarm items; the list stays null until assigned.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class GeneralAlarms
    {
        public List<GeneralAlarmItem> General { get; set; }
    }
}
