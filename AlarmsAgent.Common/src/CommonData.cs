/*
 * Holds constant strings for the service's name, display name and description, plus a shared
 * agent-name constant.
 */
namespace AlarmsAgent.Common
{
    public class CommonData
    {
        public const string ServiceName = "AlarmsAgentService";
        public const string ServiceDisplayName = "DorbeVio Alarms Agent service";
        public const string ServiceDescription = "DorbeVio Alarms Agent service";

        public const string AlarmsAgent = "AlarmsAgent";
    }
}
