/*
 * Two enums for cached records: the alarm category, numbered 0 to 10, and whether a record is an
 * alarm, an event, or neither.
 */
namespace MainAgent.Model.Cache
{
    public enum EAlarmType
    {
        other = 0,
        communicationsAlarm = 1,
        qualityOfServiceAlarm = 2,
        processingErrorAlarm = 3,
        equipmentAlarm = 4,
        environmentalAlarm = 5,
        integrityViolation = 6,
        operationalViolation = 7,
        physicalViolation = 8,
        securityServiceOrMechanismViolation = 9,
        timeDomainViolation = 10
    };

    public enum RecordType
    {
        None = 0,
        Alarm = 1,
        Event = 2
    }
}
