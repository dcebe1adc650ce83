/*
 * Wraps a list of ServiceItem entries; the list stays null until assigned.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class ServicesAlarm
    {
        public List<ServiceItem> Services { get; set; }
    }
}
