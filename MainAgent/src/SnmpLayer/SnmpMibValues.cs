/*
 * Fills a Dart.Snmp Agent's variable table with the scalar and table values this agent reports,
 * then changes them on later calls. Init first copies one product group's MIB object names into
 * the static SnmpDefs fields. It then adds MIB-II, device-status and monitor objects read from
 * database settings, and finally one topology-table row for each stored system component. The
 * SetMibValue overloads change the value of a variable that Init must already have added. The
 * topology methods add, rewrite or remove all the columns of one row keyed by component id.
 * Failures inside each step are logged and end that step early instead of propagating.
 */
using Dart.Snmp;
using MainAgent.Config;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.Utilities;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MainAgent.SnmpLayer
{
    /// <summary>
    /// Holds no instance state: every method works on the Agent passed in, and InitMibDefs writes
    /// process-wide statics in SnmpDefs.
    /// </summary>
    class SnmpMibValues
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns ErrorCodes.EmptyData only when the configured group matches neither known group.
        /// The later steps always report Success, so a Success result does not prove that every
        /// variable was added.
        /// </summary>
        public int Init(Agent snmpAgent)
        {
            log.Info("SnmpLayer: SnmpMibValues::Init");

            // map from  C# to xml def
            if (!InitMibDefs())
                return ErrorCodes.EmptyData;

            SetMib2Objects(snmpAgent);
            // SetDorbeVioObjects and SetMonitorAgentObjects look up SnmpDefs.SerialNumberMib,
            // SysNameMib, SysLocationMib and LoginUrlMib, which only InitMibDefs assigns, so these
            // calls must stay after it.
            SetDorbeVioObjects(snmpAgent);

            SetMonitorAgentObjects(snmpAgent);

            // set empty topology table
            FillTopologyTable(snmpAgent);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Picks which product's MIB object names the rest of the agent uses, by comparing the
        /// configured ovocGroup with each group's GroupName as an exact, case-sensitive string
        /// match. Both branches assign the same set of SnmpDefs fields, so a new field must be
        /// added to both or it keeps whatever value it had. Any other group leaves SnmpDefs
        /// untouched and returns false.
        /// </summary>
        public bool InitMibDefs()
        {
            log.Info("SnmpLayer: SnmpMibValues::InitMibDefs");

            string ovocGroup = AppConfig.Instance.SystemConfig.ovocGroup;
            if (VoiceAiDefs.GroupName == ovocGroup)
            {
                // map from  C# to xml def
                SnmpDefs.SysLocationMib = VoiceAiDefs.SysLocationMib;
                SnmpDefs.SysNameMib = VoiceAiDefs.SysNameMib;
                SnmpDefs.LoginUrlMib = VoiceAiDefs.LoginUrlMib;
                SnmpDefs.ManEnvUnreachableAlarm = VoiceAiDefs.VaManEnvUnreachableAlarm;
                SnmpDefs.ManEnvRestartEvent = VoiceAiDefs.VaManEnvRestartEvent;
                SnmpDefs.CompPcGenAlarm = VoiceAiDefs.VaCompPcGenAlarm;
                SnmpDefs.CompPcServAlarm = VoiceAiDefs.VaCompPcServAlarm;
                SnmpDefs.CompSrvAlarm = VoiceAiDefs.VaCompSrvAlarm;
                SnmpDefs.CompEventViewer = VoiceAiDefs.VaCompEventViewer;
                SnmpDefs.CompEventLogAlarm = VoiceAiDefs.VaCompEventLogAlarm;
                SnmpDefs.CompEventViewerDropped = VoiceAiDefs.VaCompEventViewerDropped;

                // alert related mibs
                SnmpDefs.TrapGlobalsName = VoiceAiDefs.VaTrapGlobalsName;
                SnmpDefs.TrapGlobalsTextualDescription = VoiceAiDefs.VaTrapGlobalsTextualDescription;
                SnmpDefs.TrapGlobalsSource = VoiceAiDefs.VaTrapGlobalsSource;
                SnmpDefs.TrapGlobalsSeverity = VoiceAiDefs.VaTrapGlobalsSeverity;
                SnmpDefs.TrapGlobalsUniqID = VoiceAiDefs.VaTrapGlobalsUniqID;
                SnmpDefs.TrapGlobalsType = VoiceAiDefs.VaTrapGlobalsType;
                SnmpDefs.TrapGlobalsProbableCause = VoiceAiDefs.VaTrapGlobalsProbableCause;
                SnmpDefs.TrapGlobalsAdditionalInfo1 = VoiceAiDefs.VaTrapGlobalsAdditionalInfo1;
                SnmpDefs.TrapGlobalsAdditionalInfo2 = VoiceAiDefs.VaTrapGlobalsAdditionalInfo2;
                SnmpDefs.TrapGlobalsAdditionalInfo3 = VoiceAiDefs.VaTrapGlobalsAdditionalInfo3;
                SnmpDefs.TrapGlobalsDateAndTime = VoiceAiDefs.VaTrapGlobalsDateAndTime;
                SnmpDefs.TrapGlobalsSystemSeverity = VoiceAiDefs.VaTrapGlobalsSystemSeverity;
                SnmpDefs.TrapGlobalsDeviceName = VoiceAiDefs.VaTrapGlobalsDeviceName;
                SnmpDefs.TrapGlobalsDeviceInfo = VoiceAiDefs.VaTrapGlobalsDeviceInfo;
                SnmpDefs.TrapGlobalsDeviceDescription = VoiceAiDefs.VaTrapGlobalsDeviceDescription;
                SnmpDefs.TrapGlobalsSystemSerialNumber = VoiceAiDefs.VaTrapGlobalsSystemSerialNumber;
                SnmpDefs.SerialNumberMib = VoiceAiDefs.SerialNumberMib;
            }
            else if (GenericAppDefs.GroupName == ovocGroup)
            {
                // map from  C# to xml def
                SnmpDefs.SysLocationMib = GenericAppDefs.SysLocationMib;
                SnmpDefs.SysNameMib = GenericAppDefs.SysNameMib;
                SnmpDefs.LoginUrlMib = GenericAppDefs.LoginUrlMib;
                SnmpDefs.ManEnvUnreachableAlarm = GenericAppDefs.GaManEnvUnreachableAlarm;
                SnmpDefs.ManEnvRestartEvent = GenericAppDefs.GaManEnvRestartEvent;
                SnmpDefs.CompPcGenAlarm = GenericAppDefs.GaCompPcGenAlarm;
                SnmpDefs.CompPcServAlarm = GenericAppDefs.GaCompPcServAlarm;
                SnmpDefs.CompSrvAlarm = GenericAppDefs.GaCompSrvAlarm;
                SnmpDefs.CompEventViewer = GenericAppDefs.GaCompEventViewer;
                SnmpDefs.CompEventLogAlarm = GenericAppDefs.GaCompEventLogAlarm;
                SnmpDefs.CompEventViewerDropped = GenericAppDefs.GaCompEventViewerDropped;

                // alert related mibs
                SnmpDefs.TrapGlobalsName = GenericAppDefs.GaTrapGlobalsName;
                SnmpDefs.TrapGlobalsTextualDescription = GenericAppDefs.GaTrapGlobalsTextualDescription;
                SnmpDefs.TrapGlobalsSource = GenericAppDefs.GaTrapGlobalsSource;
                SnmpDefs.TrapGlobalsSeverity = GenericAppDefs.GaTrapGlobalsSeverity;
                SnmpDefs.TrapGlobalsUniqID = GenericAppDefs.GaTrapGlobalsUniqID;
                SnmpDefs.TrapGlobalsType = GenericAppDefs.GaTrapGlobalsType;
                SnmpDefs.TrapGlobalsProbableCause = GenericAppDefs.GaTrapGlobalsProbableCause;
                SnmpDefs.TrapGlobalsAdditionalInfo1 = GenericAppDefs.GaTrapGlobalsAdditionalInfo1;
                SnmpDefs.TrapGlobalsAdditionalInfo2 = GenericAppDefs.GaTrapGlobalsAdditionalInfo2;
                SnmpDefs.TrapGlobalsAdditionalInfo3 = GenericAppDefs.GaTrapGlobalsAdditionalInfo3;
                SnmpDefs.TrapGlobalsDateAndTime = GenericAppDefs.GaTrapGlobalsDateAndTime;
                SnmpDefs.TrapGlobalsSystemSeverity = GenericAppDefs.GaTrapGlobalsSystemSeverity;
                SnmpDefs.TrapGlobalsDeviceName = GenericAppDefs.GaTrapGlobalsDeviceName;
                SnmpDefs.TrapGlobalsDeviceInfo = GenericAppDefs.GaTrapGlobalsDeviceInfo;
                SnmpDefs.TrapGlobalsDeviceDescription = GenericAppDefs.GaTrapGlobalsDeviceDescription;
                SnmpDefs.TrapGlobalsSystemSerialNumber = GenericAppDefs.GaTrapGlobalsSystemSerialNumber;
                SnmpDefs.SerialNumberMib = GenericAppDefs.SerialNumberMib;
            }
            else
            {
                log.Error("SnmpLayer: InitMibDefs found invalid ovocGroup '{0}' can't select Mib file (Check product type in AlartDefs.json)!!!", ovocGroup);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the standard system group values plus three notification-log objects. sysDescr is
        /// SnmpDefs.SysDescrText formatted with the group name and the product version setting. The
        /// first four objects are located by NodeName, the rest by name through the agent's Mib and
        /// GetIid. Any exception stops the remaining additions, and mibName is kept current so the
        /// log names the object that failed. The method always returns Success.
        /// </summary>
        private int SetMib2Objects(Agent snmpAgent)
        {
            log.Info("SnmpLayer: SetMib2Objects");
            string mibName = "";

            // set SystemInfo
            try
            {
                mibName = "sysDescr";
                string productType = DBUtils.GetSettingByName(DbDefs.ProductTypeKey);
                string sysDescr = string.Format(SnmpDefs.SysDescrText, AppConfig.Instance.SystemConfig.ovocGroup, DBUtils.GetSettingByName(DbDefs.ProductVerKey));
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib.GetByNodeName(NodeName.sysDescr), sysDescr));

                mibName = "sysObjectID";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib.GetByNodeName(NodeName.sysObjectID), SnmpDefs.CloudBondOID));
                mibName = "sysName";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib.GetByNodeName(NodeName.sysName), DBUtils.GetSettingByName(DbDefs.SystemNameKey)));  // machine name
                mibName = "sysLocation";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib.GetByNodeName(NodeName.sysLocation), DBUtils.GetSettingByName(DbDefs.LocationKey)));

                mibName = "nlmConfigGlobalEntryLimit";
                // The entry limit is the configured alarmHistorySize, exposed as a Gauge.
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Gauge(AppConfig.Instance.SystemConfig.alarmHistorySize)));  // size alert topology table

                mibName = "nlmStatsGlobalNotificationsLogged";
                // Both notification counters start at zero as Counter values, so later updates
                // through SetMibValue need bCounter true to keep that type.
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Counter(0)));

                mibName = "nlmStatsGlobalNotificationsBumped";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Counter(0)));
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: SetMib2Objects Exception during add variable to mib {0}, {1}", mibName, e.Message);
            }

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Adds the device-status scalars, most as integer casts of the enum values shown.
        /// SerialNumberMib comes from the group chosen in InitMibDefs. As in SetMib2Objects, one
        /// exception ends the whole block, so every object after the failing one is missing from
        /// the agent while the method still returns Success.
        /// </summary>
        private int SetDorbeVioObjects(Agent snmpAgent)
        {
            string mibName = "";

            log.Info("SnmpLayer: SetDorbeVioObjects");

            // set SystemInfo
            try
            {
                mibName = "acSysStateGWSeverity";
                // The gateway severity starts as Cleared.
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)ESeverityType.Cleared))); // alarm state

                mibName = SnmpDefs.SerialNumberMib;
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[SnmpDefs.SerialNumberMib], DBUtils.GetSettingByName(DbDefs.SerialNumberKey)));

                mibName = "acSysIPAddress";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName], NetworkUtils.GetLocalIPAddress()));

                mibName = "acSysStateIsPstnManagementEnable";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)E_EnableState.Disable))); // pstn

                mibName = "acSysTypeModule";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)EModuleType.Mediant)));

                mibName = "acSysStateManagedByEMS";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)EManagedByEMS.Yes))); // managed by EMS

                mibName = "acSysStateMonitoredBySEM";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)EMonitoredBySEMStatus.Unknown))); // monitored by SEM

                mibName = "acSysCountTrunks";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer(0)));

                mibName = "acSysActionAdminState";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)EAdminState.Unlock)));

                mibName = "acSysStateOperational";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)EOperationalState.Enabled)));

                mibName = "acSysControlProtocolType";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)EWhichProxy.Off)));

                mibName = "acSysSNMPEmsColdStrartIndication";
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer((int)E_NoYes.No))); // ems

                mibName = "acSysLicenseServerPort";
                string port = DBUtils.GetSettingByName("LicenseManagerPort");
                // An empty setting maps to 0, and any other text goes through int.Parse. For
                // example, "8080" gives 8080, while non-numeric text throws and leaves all the
                // later license objects unadded.
                int val = port.Equals("") ? 0 : int.Parse(port);
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer(val)));

                mibName = "acSysLicenseServerPrimaryIP";
                string ip = DBUtils.GetSettingByName("LicenseManagerAddress");
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName], ip));

                mibName = "acSysLicenseServerUsername";
                string user = DBUtils.GetSettingByName("LicenseManagerUserName");
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName], user));

                mibName = "acSysLicenseServerPassword";
                string password = DBUtils.GetSettingByName("LicenseManagerPassword");
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName], password));

                mibName = "acSysLicenseServerEnable";
                string licStatus = DBUtils.GetSettingByName("LicenseManagerEnable");
                // Reuses val with the same rule for the enable flag: empty gives 0, otherwise the
                // parsed number.
                val = licStatus.Equals("") ? 0 : int.Parse(licStatus);
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[mibName].GetIid(), new SimpleType.Integer(val)));
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: SetDorbeVioObjects Exception during add variable to mib {0}: {1}", mibName, e.Message);
            }

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Adds the three group-specific scalars whose names InitMibDefs placed in SnmpDefs, filled
        /// from the system name, location and login URL settings. Name and location are the same
        /// settings already exposed as sysName and sysLocation, now also published under the
        /// group's own objects.
        /// </summary>
        private int SetMonitorAgentObjects(Agent snmpAgent)
        {
            string mibName = "";

            log.Info("SnmpLayer: SetMonitorAgentObjects");

            // Watchdog objects
            try
            {
                mibName = SnmpDefs.SysNameMib;
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[SnmpDefs.SysNameMib], DBUtils.GetSettingByName(DbDefs.SystemNameKey)));

                mibName = SnmpDefs.SysLocationMib;
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[SnmpDefs.SysLocationMib], DBUtils.GetSettingByName(DbDefs.LocationKey)));

                mibName = SnmpDefs.LoginUrlMib;
                snmpAgent.Variables.Add(new Variable(snmpAgent.Mib[SnmpDefs.LoginUrlMib], DBUtils.GetSettingByName(DbDefs.LoginUrlKey)));
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: SetMonitorAgentObjects Exception during add variable to mib {0} : {1}", mibName, e.Message);
            }

            return ErrorCodes.Success;
        }

        public int UpdateTopologyRowStatus(Agent snmpAgent, int id, ESeverityType severity)
        {
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Deletes every column of one topology row. For each column of acVaStatusTopologyTable it
        /// builds a throwaway Variable with an empty value only to get its Id (column plus the id
        /// as index), then removes that Id from the agent. With id 7, each column's variable at
        /// index "7" is removed. Exceptions are logged, and the method returns Success either way.
        /// </summary>
        public int RemoveTopologyRow(Agent snmpAgent, int id)
        {
            log.Debug("SnmpLayer: RemoveTopologyRow {0}", id);
            try
            {
                MibNode[] columns = snmpAgent.Mib.GetTableColumns("acVaStatusTopologyTable");
                string index = id.ToString();

                int count = columns.Length;
                Variable newVar = null;
                for (int i = 0; i < count; i++)
                {
                    newVar = new Variable(columns[i], "", index);
                    snmpAgent.Variables.Remove(newVar.Id);
                }
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: UpdateTopologyRowStatus Exception during remove row {0} : {1}", id, e.Message);
            }

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Creates or rewrites one component's row by writing all its columns again; none of the
        /// row's current values are read first.
        /// </summary>
        public int UpdateTopologyRow(Agent snmpAgent, Model.DBObjects.SystemComponents component)
        {
            FillTopologyTableComponent(snmpAgent, component);
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Loads every system component from the database and writes one row for each; an empty
        /// list adds no rows.
        /// </summary>
        private int FillTopologyTable(Agent snmpAgent)
        {
            List<Model.DBObjects.SystemComponents> components = DBUtils.GetAllSystemComponents();
            foreach (var component in components)
            {
                FillTopologyTableComponent(snmpAgent, component);
            }
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Writes each column of the component's row, using comp.id as text for the row index, so
        /// id 12 gives index "12" in every column. Columns are taken from the table's column array
        /// by ETopologyTableColumns positions, so that enum must match the order GetTableColumns
        /// returns. Writing through the Variables indexer instead of Add is what lets
        /// UpdateTopologyRow call this again for an id that already has a row. If one column
        /// throws, the later columns of that row are not written, and name identifies the failing
        /// column in the log.
        /// </summary>
        private int FillTopologyTableComponent(Agent snmpAgent, Model.DBObjects.SystemComponents comp)
        {
            log.Debug("SnmpLayer: FillTopologyTableComponent {0}", comp.fqdn);

            string name = "";
            try
            {
                MibNode[] columns = snmpAgent.Mib.GetTableColumns("acVaStatusTopologyTable");
                string index = string.Format("{0}", comp.id);

                name = "vaIndex";
                // vaIndex is built with the index text and then given an Integer of comp.id, so
                // the index column holds a number.
                Variable newVar = new Variable(columns[(int)ETopologyTableColumns.vaIndex], index, index);
                newVar.Value = new SimpleType.Integer(comp.id);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaType";
                // The type column holds the text of comp.type, not its numeric value.
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaType], comp.type.ToString(), index);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaFQDN";
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaFQDN], comp.fqdn, index);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaIpAddress";
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaIpAddress], comp.ip_address, index);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaCompVersion";
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaCompVersion], comp.comp_version, index);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaStatus";
                // vaStatus starts with an empty value and then takes comp.status cast to int.
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaStatus], "", index);
                newVar.Value = new SimpleType.Integer((int)comp.status);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaSerialNumber";
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaSerialNumber], comp.serial_num, index);
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaUpTime";
                // When up_time is null the column is still written, but only with the empty value
                // given to the constructor.
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaUpTime], "", index);
                if (comp.up_time != null)
                {
                    DateTime date;
                    try
                    {
                        // DateTime.Parse uses the current culture; text it cannot read falls back
                        // to the current local time instead of failing the row.
                        date = DateTime.Parse(comp.up_time);
                    }
                    catch (Exception e)
                    {
                        log.Warn("SnmpLayer: Parse computer up time failed {0} - {1}. Use current time", comp.up_time, e.Message);
                        date = DateTime.Now;
                    }

                    // Stored as the eight-byte date octet string that GetSnmpDateFormat builds.
                    byte[] data = GetSnmpDateFormat(date);
                    newVar.Value = new SimpleType.OctetString(data);
                }
                snmpAgent.Variables[newVar.Id] = newVar;

                name = "vaName";
                newVar = new Variable(columns[(int)ETopologyTableColumns.vaName], comp.name, index);
                snmpAgent.Variables[newVar.Id] = newVar;
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: FillTopologyTableComponent Exception during set row {0} column {1} : {2}", comp.name, name, e.Message);
            }

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Replaces the value of an existing scalar. The name is resolved to its instance id with
        /// GetIid, and the Variables entry at that id gets a new Counter when bCounter is true,
        /// otherwise an Integer. The variable must already have been added during Init; any
        /// exception here is only logged. A null agent returns ActionFailed, and every other path,
        /// including a failed set, returns Success.
        /// </summary>
        internal static int SetMibValue(Agent snmpAgent, string mibName, int value, bool bCounter = false)
        {
            log.Info("SnmpLayer: set mib {0} with value {1}", mibName, value);

            if (snmpAgent == null)
            {
                log.Error("SnmpLayer: SnmpMibValues in not initialized");
                return ErrorCodes.ActionFailed;
            }

            try
            {
                string index = snmpAgent.Mib[mibName].GetIid();
                if (bCounter)
                    snmpAgent.Variables[index].Value = new SimpleType.Counter(value);
                else
                    snmpAgent.Variables[index].Value = new SimpleType.Integer(value);
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: SetMibValue failed to set mib {0}: {1}", mibName, e.Message);
            }
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Uses the same lookup as the integer overload but stores the text as an OctetString.
        /// Unlike the other two overloads, it is an instance method.
        /// </summary>
        internal int SetMibValue(Agent snmpAgent, string mibName, string value)
        {
            log.Info("SnmpLayer: set mib {0} with value {1}", mibName, value);

            if (snmpAgent == null)
            {
                log.Error("SnmpLayer: SnmpMibValues in not initialized");
                return ErrorCodes.ActionFailed;
            }

            try
            {
                string index = snmpAgent.Mib[mibName].GetIid();
                snmpAgent.Variables[index].Value = new SimpleType.OctetString(value);
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: SetMibValue failed to set mib {0} : {1}", mibName, e.Message);
            }
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Stores an already-typed SNMP value unchanged, for value types the other overloads do not
        /// build, with the same lookup and return codes.
        /// </summary>
        internal static int SetMibValue(Agent snmpAgent, string mibName, SimpleTaggedType value)
        {
            log.Info("SnmpLayer: set mib {0} with value {1}", mibName, value.ToString());

            if (snmpAgent == null)
            {
                log.Error("SnmpLayer: SnmpMibValues in not initialized");
                return ErrorCodes.ActionFailed;
            }

            try
            {
                string index = snmpAgent.Mib[mibName].GetIid();
                snmpAgent.Variables[index].Value = value;
            }
            catch (Exception e)
            {
                log.Error("SnmpLayer: SetMibValue failed to set mib {0}: {1}", mibName, e.Message);
            }
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Packs a DateTime into eight bytes: year high byte, year low byte, month, day, hour,
        /// minute, second and a final zero. This matches the eight-octet form of the SNMPv2
        /// DateAndTime convention, with deci-seconds fixed at zero and no time-zone bytes. A year
        /// of 4660 (0x1234) would give 0x12 and 0x34 as the first two bytes. Milliseconds are
        /// dropped, and the DateTime's Kind is not consulted, so the bytes show its clock fields as
        /// they are.
        /// </summary>
        public static byte[] GetSnmpDateFormat(DateTime date)
        {
            byte[] time = { (byte)(date.Year >> 8), //MSByte = 07
                                        (byte)(date.Year & 0xFF), //LSByte = DD 
                                        (byte)date.Month, 
                                        (byte)date.Day, 
                                        (byte)date.Hour, 
                                        (byte)date.Minute, 
                                        (byte)date.Second, 
                                        0 };
            return time;
        }
    }
}
