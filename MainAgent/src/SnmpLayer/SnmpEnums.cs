// Enumerations of the SNMP layer's MIB objects: values as the integer syntax of those objects in
// Mibs/enterprise.mib, and the column positions of acVaStatusTopologyTable.
namespace MainAgent.SnmpLayer
{
    // 0-based positions in Mib.GetTableColumns("acVaStatusTopologyTable").
    internal enum ETopologyTableColumns
    {
        vaIndex = 0,
        vaType = 1,
        vaFQDN = 2,
        vaIpAddress = 3,
        vaCompVersion = 4,
        vaStatus = 5,
        vaSerialNumber = 6,
        vaUpTime = 7,
        vaName = 8
    }

    // acSysStateIsPstnManagementEnable
    internal enum E_EnableState
    {
        Disable = 0,
        Enable = 1
    }

    // acSysTypeModule
    internal enum EModuleType
    {
        Mediant = 1
    }

    // acSysStateManagedByEMS
    internal enum EManagedByEMS
    {
        No = 0,
        Yes = 1
    }

    // acSysStateMonitoredBySEM
    internal enum EMonitoredBySEMStatus
    {
        Unknown = 0
    }

    // acSysActionAdminState
    internal enum EAdminState
    {
        Lock = 0,
        Unlock = 1
    }

    // acSysStateOperational
    internal enum EOperationalState
    {
        Disabled = 0,
        Enabled = 1
    }

    // acSysControlProtocolType
    internal enum EWhichProxy
    {
        Off = 0
    }

    // acSysSNMPEmsColdStrartIndication
    internal enum E_NoYes
    {
        No = 0,
        Yes = 1
    }
}
