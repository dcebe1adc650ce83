/*
 * Wraps a list of ActiveAlarm entries, and the constructor starts it empty so callers can add to
 * it without a null check.
 */
using System.Collections.Generic;
using TeamsSbaConfig.Model.Cache;
namespace TeamsSbaConfig.Model.Responses
{
    public class ActiveAlarmsResponse
    {        
        public ActiveAlarmsResponse()
        {
            Alarms = new List<ActiveAlarm>();
        }
        public List<ActiveAlarm> Alarms { get; set; }
    }
}
