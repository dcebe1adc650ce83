/*
 * Holds an on/off flag per alarm kind, starting empty; alias names such as ServiceAlarm and
 * Services map to one key.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class AlarmsStatus
    {
        public Dictionary<EAlarams, bool> OnOffAlarms { get; set; }

        public AlarmsStatus()
        {
            OnOffAlarms = new Dictionary<EAlarams, bool>();
        }
    }
}
