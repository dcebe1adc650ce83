/*
 * Result codes for alarm agent actions. Success is 0 and the failure codes follow it.
 */
namespace MainAgent.ServerLogic
{
    public enum EAlarmAgentActionRes
    {
        Success = 0,
        AgentNotFound,
        AgentRequestTimeout,
        AgentUpdateFailure,
        AgentRetrieveFailure,
        InvalidFormat
    }
}
