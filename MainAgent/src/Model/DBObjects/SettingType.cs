/*
 * Kinds of stored settings, numbered from 0 in declaration order.
 */
namespace MainAgent.Model.DBObjects
{
    public enum SettingType
    {
        EMS = 0,
        License,
        Smtp,
        Other
    }
}
