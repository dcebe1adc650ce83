/*
 * Returns a list of general alarm items, null until assigned.
 */
using RestModel.Model;
using System.Collections.Generic;

namespace RestModel.Response
{
    public class GeneralAlarmsResponse
    {
        public List<GeneralAlarmItem> General { get; set; }
    }
}
