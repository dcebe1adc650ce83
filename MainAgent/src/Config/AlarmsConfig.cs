/*
 * Holds alarm settings: the severity for unreachable alarms and a string-to-string product group
 * map, which starts empty rather than null.
 */
using RestModel.Model;
using System.Collections.Generic;

namespace MainAgent.Config
{
    public class AlarmsConfig
    {
        
        public ESeverityType UnreachableAlarmSeverity { get; set; }

        public Dictionary<string, string> ProductGroupMap { get; set; }

        public AlarmsConfig()
        {
            ProductGroupMap = new Dictionary<string, string>();
        }
    }
}
