namespace MainAgent.Model.Cache
{
    /// <summary>
    /// One line of Config/AlarmsInfo.csv: the MIB name of an alarm, its display name and its OID.
    /// </summary>
    public class AlarmInfo
    {
        public string MibName { get; set; }
        public string AlarmName { get; set; }
        public string Oid { get; set; }
    }
}
