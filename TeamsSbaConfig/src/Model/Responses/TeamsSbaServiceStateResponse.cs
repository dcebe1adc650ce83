/*
 * Holds the state and status strings, and AlarmsManager reads both of them for its service alarms.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class TeamsSbaServiceStateResponse
    {
        public string state { get; set; }
        public string status { get; set; }
    }
}
