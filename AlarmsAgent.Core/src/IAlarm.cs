/*
 * Contract for an alarm that is initialised, switched on or off, and disposed.
 */
namespace AlarmsAgent.Core
{
    public interface IAlarm
    {
        void SetOnOff(bool isOn);
        bool IsOn();
        void Init();
        void Dispose();
    }
}
