/*
 * Builds SNMP notifications, sends them through an SnmpEngine, and mirrors alarm notifications
 * into an active-alarm table and an alarm-history table held as agent Variables. Init must run
 * first. It stores the engine, reads the serial number from the settings database, and starts a
 * timer that sends a keep-alive on every interval. Dispose stops that timer. HandleTrap turns a
 * TrapData into a Trap2Message whose varbinds follow a fixed order, sends it, and for alarms hands
 * the message to the two table updaters. The updaters map varbinds to table columns by name
 * fragments. Active rows are keyed by the alarm's unique id and counted; history rows use a
 * running index capped by dropping the oldest row.
 */
using Dart.Snmp;
using MainAgent.Model.Cache;
using AlarmSeverity = RestModel.Model.ESeverityType;
using MainAgent.SQLiteDBAccessLayer;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace MainAgent.SnmpLayer
{
    class SnmpTraps : IDisposable
    {
        /// <summary>
        /// Used for every send, every MIB lookup by name and every sys-up-time read. It is only set
        /// in Init, so each send method depends on Init having run.
        /// </summary>
        SnmpEngine _snmpEngine;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so keep-alives can run at
        /// the same time as HandleTrap on another thread.
        /// </summary>
        Timer _keepAliveTimer;
        /// <summary>
        /// Together with _nHistorytableNextIdx this marks the live history window [start, next).
        /// For example, start 3 and next 10 means rows 3 to 9 exist, which is 7 rows.
        /// </summary>
        int _nHistoryTableStartIdx = 1; // starting historyEntry index is always "1", only from the second restart we must sync with EMS
        private string _serialNumber;
        /// <summary>
        /// Integer form of _serialNumber, sent only in board-style traps. It stays 0 when the
        /// setting does not parse.
        /// </summary>
        private int _serialNumberInt;
        /// <summary>
        /// Index the next history row is written under. It advances once per
        /// UpdateAlarmsHistoryTable call, even when that call's writes fail.
        /// </summary>
        int _nHistorytableNextIdx = 1; // starting historyEntry index is always "1", only from the second restart we must sync with EMS
        /// <summary>
        /// Count of active-alarm rows. It changes only when a trap-OID cell is added or removed,
        /// and is compared against activeAlarmSize before a non-cleared alarm is stored.
        /// </summary>
        int _nActiveAlarmTableSize;

        /// <summary>
        /// Always returns Success. A missing or non-numeric serial number is logged rather than
        /// thrown, and leaves _serialNumberInt at 0 while _serialNumber keeps the raw setting.
        /// </summary>
        public int Init(SnmpEngine snmpEngine)
        {
            log.Info("SnmpLayer: SnmpTraps::Init");
            _snmpEngine = snmpEngine;
            _serialNumber = DBUtils.GetSettingByName(DbDefs.SerialNumberKey);
            try
            {
                _serialNumberInt = int.Parse(_serialNumber);
            }
            catch (Exception ex)
            {
                log.Error("SnmpTraps: Init, unable to convert serial number {0} to int: {1}", _serialNumber, ex.Message);
            }

            // The interval comes from configuration in milliseconds. From here on keep-alives are
            // sent on every tick, whether or not SendInitialTraps is called.
            _keepAliveTimer = new Timer(Config.AppConfig.Instance.SystemConfig.emsKAInterval);
            _keepAliveTimer.Enabled = true;
            _keepAliveTimer.Elapsed += TimerElapsed;
            _keepAliveTimer.Start();
            return ErrorCodes.Success;
        }


        /// <summary>
        /// Sends the cold start first and then one immediate keep-alive, without waiting for the
        /// first timer tick. Each send catches and logs its own exceptions, so this always reports
        /// Success.
        /// </summary>
        public int SendInitialTraps()
        {
            SendColdStart();
            SendKeepAliveTrap();

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Only stops the timer. The Elapsed handler stays attached.
        /// </summary>
        public void Dispose()
        {
            _keepAliveTimer.Stop();
            log.Info("SnmpTraps: Stopped timer for sending KA to EMS");
        }


        /// <summary>
        /// Timer callback. Its only job is to forward to SendKeepAliveTrap.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            SendKeepAliveTrap();
        }


        /// <summary>
        /// Returns NotFound only when the trap name itself cannot be resolved in the agent's MIB.
        /// Any later failure is logged with the varbind being built at that moment and still
        /// returns Success. IsSBC picks the acBoard varbind names; otherwise the SnmpDefs names are
        /// used. The field order is the same in both cases.
        /// </summary>
        public int HandleTrap(TrapData trapData, Agent snmpAgent)
        {
            MibNode mibTrap = null;
            String varbindInUse = "";
            try
            {
                // A name that the MIB indexer rejects by throwing ends the call here, before any
                // message is built.
                mibTrap = snmpAgent.Mib[trapData.Name];
            }
            catch (Exception ex)
            {
                log.Error("SnmpTraps: Mib {0} not found, exception: {1}", trapData.Name, ex.Message);
                return ErrorCodes.NotFound;
            }

            try
            {
                var trapMessage = new Trap2Message();
                trapMessage.Oid = mibTrap.Oid;
                trapMessage.Description = mibTrap.Description;
                trapMessage.SysUpTime = snmpAgent.SysUpTime;
                // The version follows the engine's v3 setting. The keep-alive, by contrast, always
                // goes out as V2c.
                trapMessage.Version = _snmpEngine.IsSnmpV3 ? SnmpVersion.V3 : SnmpVersion.V2c;

                //  trapName
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsName" : SnmpDefs.TrapGlobalsName;
                // varbindInUse is reassigned before each lookup so the catch block can report
                // which varbind name failed to resolve.
                var varTrapName = new Variable(snmpAgent.Mib[varbindInUse]);
                var varValue = int.Parse(trapMessage.Oid.Substring(trapMessage.Oid.LastIndexOf('.') + 1));
                varTrapName.Value = new SimpleType.Integer(varValue);
                trapMessage.Variables.Add(varTrapName);

                // trap description
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsTextualDescription" : SnmpDefs.TrapGlobalsTextualDescription;
                var varTrapDesc = new Variable(snmpAgent.Mib[varbindInUse]);
                // Text longer than the limit is cut to one character less than the limit. With a
                // limit of 200, a 250-character text becomes 199 characters. This changes
                // trapData.Text for the caller too.
                if (trapData != null && trapData.Text.Length > SnmpDefs.TrapDataTextMaxLength)
                {
                    trapData.Text = trapData.Text.Substring(0, SnmpDefs.TrapDataTextMaxLength - 1);
                }
                varTrapDesc.Value = new SimpleType.OctetString(trapData.Text);
                trapMessage.Variables.Add(varTrapDesc);

                // trap source
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsSource" : SnmpDefs.TrapGlobalsSource;
                var varTrapSource = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapSource.Value = new SimpleType.OctetString(trapData.Source);
                trapMessage.Variables.Add(varTrapSource);

                // trap Severity
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsSeverity" : SnmpDefs.TrapGlobalsSeverity;
                var varTrapSeverity = new Variable(snmpAgent.Mib[varbindInUse]);
                // Severity, Type and SystemSeverity are sent as the integer values of their enums.
                varTrapSeverity.Value = new SimpleType.Integer((int)trapData.Severity);
                trapMessage.Variables.Add(varTrapSeverity);

                // trap uniqID
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsUniqID" : SnmpDefs.TrapGlobalsUniqID;
                var varTrapUniqId = new Variable(snmpAgent.Mib[varbindInUse]);
                // UniqID also becomes the row key of the active-alarm table for non-cleared
                // alarms.
                varTrapUniqId.Value = new SimpleType.Integer(trapData.UniqID);
                trapMessage.Variables.Add(varTrapUniqId);

                // trap Type
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsType" : SnmpDefs.TrapGlobalsType;
                var varTrapType = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapType.Value = new SimpleType.Integer((int)trapData.Type);
                trapMessage.Variables.Add(varTrapType);

                // trap ProbableCause
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsProbableCause" : SnmpDefs.TrapGlobalsProbableCause;
                var varTrapCause = new Variable(snmpAgent.Mib[varbindInUse]);
                // unknown cause
                varTrapCause.Value = new SimpleType.Integer(0);
                // ProbableCause is always 0, whatever the TrapData holds.
                trapMessage.Variables.Add(varTrapCause);

                // trap AdditionalInfo1
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsAdditionalInfo1" : SnmpDefs.TrapGlobalsAdditionalInfo1;
                var varTrapAddInfo1 = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapAddInfo1.Value = new SimpleType.OctetString(trapData.AdditionalInfo1);
                trapMessage.Variables.Add(varTrapAddInfo1);

                // trap AdditionalInfo2
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsAdditionalInfo2" : SnmpDefs.TrapGlobalsAdditionalInfo2;
                var varTrapAddInfo2 = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapAddInfo2.Value = new SimpleType.OctetString(trapData.AdditionalInfo2);
                trapMessage.Variables.Add(varTrapAddInfo2);

                // trap AdditionalInfo3
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsAdditionalInfo3" : SnmpDefs.TrapGlobalsAdditionalInfo3;
                var varTrapAddInfo3 = new Variable(snmpAgent.Mib[varbindInUse]);
                // AdditionalInfo3, DeviceName, DeviceInfo and DeviceDescription are always sent as
                // empty strings.
                varTrapAddInfo3.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapAddInfo3);

                // trap DateAndTime
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsDateAndTime" : SnmpDefs.TrapGlobalsDateAndTime;
                var varTrapDate = new Variable(snmpAgent.Mib[varbindInUse]);
                // This varbind carries the byte encoding from SnmpMibValues, whereas the
                // keep-alive sends a formatted text string.
                byte[] dateFormat = SnmpMibValues.GetSnmpDateFormat(trapData.dateTime);
                varTrapDate.Value = new SimpleType.OctetString(dateFormat);
                trapMessage.Variables.Add(varTrapDate);

                // trap SystemSeverity
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsSystemSeverity" : SnmpDefs.TrapGlobalsSystemSeverity;
                var varTrapSysSeverity = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapSysSeverity.Value = new SimpleType.Integer((int)trapData.SystemSeverity);
                trapMessage.Variables.Add(varTrapSysSeverity);

                // trap DeviceName
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsDeviceName" : SnmpDefs.TrapGlobalsDeviceName;
                var varTrapDeviceName = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapDeviceName.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapDeviceName);

                // trap TrapGlobalsDeviceInfo
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsDeviceInfo" : SnmpDefs.TrapGlobalsDeviceInfo;
                var varTrapDeviceInfo = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapDeviceInfo.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapDeviceInfo);

                // trap TrapGlobalsDeviceDescription
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsDeviceDescriprion" : SnmpDefs.TrapGlobalsDeviceDescription;
                var varTrapDeviceDescr = new Variable(snmpAgent.Mib[varbindInUse]);
                varTrapDeviceDescr.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapDeviceDescr);

                // trap SystemSerialNumber
                varbindInUse = trapData.IsSBC ? "acBoardTrapGlobalsSystemSerialNumber" : SnmpDefs.TrapGlobalsSystemSerialNumber;
                var varTrapSerialNum = new Variable(snmpAgent.Mib[varbindInUse]);
                // The serial number changes type by mode. Board traps carry the parsed integer,
                // which is 0 if parsing failed. Other traps carry the raw setting string.
                if (trapData.IsSBC)
                {
                    varTrapSerialNum.Value = new SimpleType.Integer(_serialNumberInt);
                }
                else
                {
                    varTrapSerialNum.Value = new SimpleType.OctetString(_serialNumber);
                }
                trapMessage.Variables.Add(varTrapSerialNum);

                log.Info("SnmpTraps: trapMessage={0}", trapMessage.ToString());
                // The trap is sent before any table update, so a failure while updating tables
                // cannot stop it from going out. The keep-alive passes true as the second
                // argument.
                _snmpEngine.SendTrap(trapMessage, false);
                // Only alarms touch the tables, in this order: the logged-notifications counter,
                // the active table, then the history table. Events are sent but not stored.
                if (trapData.IsAlarm)
                {
                    // Sets nlmStatsGlobalNotificationsLogged to the alarm's UniqID.
                    SnmpMibValues.SetMibValue(snmpAgent, "nlmStatsGlobalNotificationsLogged", trapData.UniqID, true);
                    UpdateActiveAlarmsTable(trapMessage, trapData, snmpAgent);
                    UpdateAlarmsHistoryTable(trapMessage, snmpAgent);
                }
            }
            catch (Exception ex)
            {
                log.Warn("SnmpTraps: HandleTrap exception while try to send alarm '{0}' varbind '{1}' exception: {2}", trapData.Name, varbindInUse, ex.Message);
            }
            return ErrorCodes.Success;
        }


        /// <summary>
        /// Builds a keep-alive from fixed values and engine lookups alone, so it needs no TrapData.
        /// It runs from SendInitialTraps and from each timer tick. Failures are logged and the next
        /// tick tries again.
        /// </summary>
        private void SendKeepAliveTrap()
        {
            log.Info("SnmpTraps: SendKeepAliveTrap");
            try
            {
                var trapMessage = new Trap2Message();
                // keepAlive trap OID_acKeepAlive_Val
                var mibTrap = _snmpEngine.GetMib("acKeepAlive");
                trapMessage.Oid = mibTrap.Oid;
                trapMessage.Description = mibTrap.Description;
                trapMessage.SysUpTime = _snmpEngine.GetSysUpTime();
                trapMessage.Version = SnmpVersion.V2c;

                //  trapName
                var varTrapName = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsName"));
                // Same last-arc derivation as in HandleTrap, applied to the keep-alive OID.
                var varValue = int.Parse(trapMessage.Oid.Substring(trapMessage.Oid.LastIndexOf('.') + 1));
                varTrapName.Value = new SimpleType.Integer(varValue);
                trapMessage.Variables.Add(varTrapName);

                // trap description
                var varTrapDesc = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsTextualDescription"));
                varTrapDesc.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapDesc);

                // trap source
                var varTrapSource = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsSource"));
                varTrapSource.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapSource);

                // trap Severity
                var varTrapSeverity = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsSeverity"));
                // Severity, UniqID, Type, ProbableCause and SystemSeverity are constants for every
                // keep-alive.
                varTrapSeverity.Value = new SimpleType.Integer(2);
                trapMessage.Variables.Add(varTrapSeverity);

                // trap uniqID
                var varTrapUniqId = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsUniqID"));
                varTrapUniqId.Value = new SimpleType.Integer(2);
                trapMessage.Variables.Add(varTrapUniqId);

                // trap Type
                var varTrapType = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsType"));
                varTrapType.Value = new SimpleType.Integer(0);
                trapMessage.Variables.Add(varTrapType);

                // trap ProbableCause
                var varTrapCause = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsProbableCause"));
                // unknown cause
                varTrapCause.Value = new SimpleType.Integer(0);
                trapMessage.Variables.Add(varTrapCause);

                // trap AdditionalInfo1
                var varTrapAddInfo1 = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsAdditionalInfo1"));
                // AdditionalInfo1 carries the serial number string, and AdditionalInfo2 names the
                // engine's SNMP mode. This lets the receiver see both even though the message
                // itself is always V2c.
                varTrapAddInfo1.Value = new SimpleType.OctetString(_serialNumber);
                trapMessage.Variables.Add(varTrapAddInfo1);

                // trap AdditionalInfo2
                var varTrapAddInfo2 = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsAdditionalInfo2"));
                varTrapAddInfo2.Value = new SimpleType.OctetString(_snmpEngine.IsSnmpV3 ? "SNMPv3" : "SNMPv2c");
                trapMessage.Variables.Add(varTrapAddInfo2);

                // trap AdditionalInfo3
                var varTrapAddInfo3 = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsAdditionalInfo3"));
                varTrapAddInfo3.Value = new SimpleType.OctetString("");
                trapMessage.Variables.Add(varTrapAddInfo3);

                // trap DateAndTime
                var varTrapDate = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsDateAndTime"));
                // The current UTC time is sent as plain text in yyyy-MM-dd,HH:mm:ss form.
                varTrapDate.Value = new SimpleType.OctetString(System.DateTime.UtcNow.ToString("yyyy-MM-dd,HH:mm:ss"));
                trapMessage.Variables.Add(varTrapDate);

                // trap SystemSeverity
                var varTrapSysSeverity = new Variable(_snmpEngine.GetMib("acBoardTrapGlobalsSystemSeverity"));
                varTrapSysSeverity.Value = new SimpleType.Integer(2);
                trapMessage.Variables.Add(varTrapSysSeverity);

                _snmpEngine.SendTrap(trapMessage, true);
            }
            catch (Exception ex)
            {
                log.Warn("SnmpTraps: SendKeepAliveTrap exception : {0}", ex.Message);
            }

        }


        /// <summary>
        /// The cold start carries only the OID, description, sys-up-time and version, with no
        /// varbinds.
        /// </summary>
        private void SendColdStart()
        {
            log.Info("SnmpTraps: SendColdStart");
            try
            {
                var trapMessage = new Trap2Message();
                // cold start trap OID
                var mibTrap = _snmpEngine.GetMib("coldStart");
                trapMessage.Oid = mibTrap.Oid;
                trapMessage.Description = mibTrap.Description;
                trapMessage.SysUpTime = _snmpEngine.GetSysUpTime();
                trapMessage.Version = _snmpEngine.IsSnmpV3 ? SnmpVersion.V3 : SnmpVersion.V2c;
                _snmpEngine.SendTrap(trapMessage, false);
            }
            catch (Exception ex)
            {
                log.Warn("SnmpTraps: SendColdStart exception: {0}", ex.Message);
            }

        }


        /// <summary>
        /// Writes every mapped varbind of an alarm into one active-alarm row, or removes that row
        /// when the alarm is a clear. Columns are chosen by position in GetTableColumns. Column 0
        /// receives UniqID, 1 sys-up-time, 2 the trap OID, 3 the date, 4 to 9 name through cause,
        /// and 10 to 12 the additional info fields.
        /// </summary>
        private int UpdateActiveAlarmsTable(Trap2Message trapMessage, TrapData trapData, Agent snmpAgent)
        {
            Variable snmpVar = null;
            MibNode[] alarmActiveTableMibs = snmpAgent.Mib.GetTableColumns("acActiveAlarmTable");
            // A clear addresses the row of the alarm it clears. For example, an alarm with UniqID
            // 7 fills row 7, and a later clear with UniqIDToClear 7 removes row 7.
            String tableIdx = trapData.Severity == AlarmSeverity.Cleared ? trapData.UniqIDToClear.ToString() : trapData.UniqID.ToString();
            string varbindIndUse = "";

            // check if max active alarms table size not exceeded
            if (Config.AppConfig.Instance.SystemConfig.activeAlarmSize <= _nActiveAlarmTableSize && trapData.Severity != AlarmSeverity.Cleared)
            {
                log.Error("SnmpTraps: Active alarm table exceed it size {0} alarm is not save in table", Config.AppConfig.Instance.SystemConfig.activeAlarmSize);
                return ErrorCodes.ExceedSizeLimit;
            }

            try
            {
                // Each later matching fragment overwrites snmpVar. Names that match none of the
                // fragments, such as DeviceName or DeviceInfo, leave it null and are skipped.
                foreach (var varbind in trapMessage.Variables)
                {
                    snmpVar = null;
                    varbindIndUse = varbind.Definition.Name;
                    if (varbind.Definition.Name.Contains("TrapGlobalsName"))
                    {
                        // The same row index is given for both index arguments, so the cell Id
                        // depends only on the column and tableIdx.
                        snmpVar = new Variable(alarmActiveTableMibs[4], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("TextualDescription"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[5], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsSource"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[6], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsSeverity"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[7], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsUniqID"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[0], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsType"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[8], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("ProbableCause"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[9], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("AdditionalInfo1"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[10], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("AdditionalInfo2"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[11], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("AdditionalInfo3"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[12], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("DateAndTime"))
                    {
                        snmpVar = new Variable(alarmActiveTableMibs[3], tableIdx, tableIdx);
                    }
                    
                    // wrong ugly self made tables in SBC mibs for voice AI instead of acActiveAlarmsTable and acAlarmHistoryTable
                    // not implemented to save traps to those tables
                    if (varbind.Definition.Name.Contains("SystemSeverity") || varbind.Definition.Name.Contains("SerialNumber"))
                    {
                        // SystemSeverity and SerialNumber varbinds have no column in this table.
                        continue;
                    }
                    if (snmpVar == null)
                    {
                        continue;
                    }
                    // Assigning by Id overwrites the cell, so raising the same UniqID again
                    // replaces its row instead of adding a second one.
                    if (trapData.Severity == AlarmSeverity.Cleared)
                    {
                        snmpAgent.Variables.Remove(snmpVar.Id);
                    }
                    else if(snmpVar != null)
                    {
                        snmpVar.Value = varbind.Value;
                        snmpAgent.Variables[snmpVar.Id] = snmpVar;
                    }
                }

                // third columns Sysuptime
                varbindIndUse = "acActiveAlarmSysuptime";
                // Sys-up-time is not a varbind, so its column is filled from the message header
                // after the loop.
                snmpVar = new Variable(alarmActiveTableMibs[1], tableIdx, tableIdx);
                if (trapData.Severity == AlarmSeverity.Cleared)
                {
                    snmpAgent.Variables.Remove(snmpVar.Id);
                }
                else
                {
                    snmpVar.Value = new SimpleType.TimeTicks(trapMessage.SysUpTime);
                    snmpAgent.Variables[snmpVar.Id] = snmpVar;
                }

                // fourth columns OID
                varbindIndUse = "acActiveAlarmTrapOID";
                // The trap-OID cell is built with "0.0.0" as its first index argument.
                // RemoveAlarmHistoryRow builds column 2 the same way so that it reaches the same
                // Id.
                snmpVar = new Variable(alarmActiveTableMibs[2], "0.0.0", tableIdx);
                if (trapData.Severity == AlarmSeverity.Cleared)
                {
                    // The size counter changes only here, and only when a row is actually
                    // removed or newly added.
                    if (snmpAgent.Variables.Remove(snmpVar.Id))
                    {
                        _nActiveAlarmTableSize--;
                    }
                }
                else
                {
                    snmpVar.Value = new SimpleType.OctetString(trapMessage.Oid);
                    // Remove returns false when the cell was absent, which marks a new row.
                    // Raising UniqID 7 twice therefore adds 1 to the count only once.
                    bool isNewRow = !snmpAgent.Variables.Remove(snmpVar.Id);
                    snmpAgent.Variables[snmpVar.Id] = snmpVar;
                    if (isNewRow)
                    {
                        _nActiveAlarmTableSize++;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("SnmpTraps: UpdateActiveAlarmsTable exception while try to add alarm '{0}' idx={1} varbind='{2}' exception: {3}", trapData.Name, trapData.UniqID, varbindIndUse, ex.Message);
            }

            // Returns Success even after a caught exception, which can leave some columns of a row
            // written and others not.
            return ErrorCodes.Success;
        }


        /// <summary>
        /// Appends one history row per alarm, including clears, under a running index. When the
        /// window is full, the oldest row is dropped first.
        /// </summary>
        private int UpdateAlarmsHistoryTable(Trap2Message trapMessage, Agent snmpAgent)
        {
            Variable snmpVar = null;
            MibNode[] alarmHistTableMibs = snmpAgent.Mib.GetTableColumns("acAlarmHistoryTable");
            // The history key is the running counter, not UniqID, so repeated alarms each get
            // their own row.
            String tableIdx = _nHistorytableNextIdx.ToString();
            string varbindIndUse = "";

            // check if max alarm history table was reachch, always increment 'Start' idx to keep history table size as max size
            if ((_nHistorytableNextIdx - _nHistoryTableStartIdx) >= Config.AppConfig.Instance.SystemConfig.alarmHistorySize)
            {
                log.Warn("SnmpTraps: Alarm History table exceed it size {0}, remove entry {1}", Config.AppConfig.Instance.SystemConfig.alarmHistorySize, _nHistoryTableStartIdx);
                RemoveAlarmHistoryRow(_nHistoryTableStartIdx, snmpAgent);

                // Sets nlmStatsGlobalNotificationsBumped to the index of the row just dropped.
                SnmpMibValues.SetMibValue(snmpAgent, "nlmStatsGlobalNotificationsBumped", _nHistoryTableStartIdx, true);
                _nHistoryTableStartIdx++;
            }

            try
            {
                foreach (var varbind in trapMessage.Variables)
                {
                    snmpVar = null;
                    varbindIndUse = varbind.Definition.Name;
                    if (varbind.Definition.Name.Contains("TrapGlobalsName"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[4], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("TextualDescription"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[5], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsSource"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[6], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsSeverity"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[7], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsUniqID"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[0], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("GlobalsType"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[8], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("ProbableCause"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[9], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("AdditionalInfo1"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[10], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("AdditionalInfo2"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[11], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("AdditionalInfo3"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[12], tableIdx, tableIdx);
                    }

                    if (varbind.Definition.Name.Contains("DateAndTime"))
                    {
                        snmpVar = new Variable(alarmHistTableMibs[3], tableIdx, tableIdx);
                    }
                    // wrong ugly self made tables in SBC mibs for voice AI instead of acActiveAlarmsTable and acAlarmHistoryTable
                    // not implemented to save traps to those tables
                    if (varbind.Definition.Name.Contains("SystemSeverity") || varbind.Definition.Name.Contains("SerialNumber"))
                    {
                        continue;
                    }

                    // Unlike the active table there is no removal branch here. Cleared alarms are
                    // recorded as ordinary history rows.
                    if (snmpVar != null)
                    {
                        snmpVar.Value = varbind.Value;
                        snmpAgent.Variables[snmpVar.Id] = snmpVar;
                    }
                }

                // third columns Sysuptime
                varbindIndUse = "acActiveAlarmSysuptime";
                // The history table uses the same column positions as the active table, including
                // "0.0.0" for the trap-OID column.
                snmpVar = new Variable(alarmHistTableMibs[1], tableIdx, tableIdx);
                snmpVar.Value = new SimpleType.TimeTicks(trapMessage.SysUpTime);
                snmpAgent.Variables[snmpVar.Id] = snmpVar;

                // fourth columns OID
                varbindIndUse = "acActiveAlarmTrapOID";
                snmpVar = new Variable(alarmHistTableMibs[2], "0.0.0", tableIdx);
                snmpVar.Value = new SimpleType.OctetString(trapMessage.Oid);
                snmpAgent.Variables[snmpVar.Id] = snmpVar;

            }
            catch (Exception ex)
            {
                log.Warn("SnmpTraps: UpdateAlarmsHistoryTable exception while try to add alarm '{0}' idx={1} varbind='{2}' exception: {3}", trapMessage.Oid, tableIdx, varbindIndUse, ex.Message);
            }
            // Sits outside the try, so a failed write still uses up an index and leaves a gap in
            // the sequence.
            _nHistorytableNextIdx++;

            return ErrorCodes.Success;
        }


        /// <summary>
        /// Removes every column of one history row, rebuilding each cell Id the same way
        /// UpdateAlarmsHistoryTable built it. Errors are logged and Success is still returned.
        /// </summary>
        private int RemoveAlarmHistoryRow(int rowIndex, Agent snmpAgent)
        {
            Variable snmpVar = null;
            MibNode[] alarmHistTableMibs = snmpAgent.Mib.GetTableColumns("acAlarmHistoryTable");
            // The column count comes from the MIB, so the loop follows whatever columns the table
            // defines.
            int nCol = alarmHistTableMibs.Length;
            try
            {
                String strTableIdx = rowIndex.ToString();
                // remove all columns of the row
                for (var index = 0; index < nCol; index++)
                {
                    // Column 2 is the trap-OID column, which was created with "0.0.0" as its first
                    // index argument. Any other argument would yield an Id that matches no stored
                    // cell.
                    if (index != 2)
                    {
                        snmpVar = new Variable(alarmHistTableMibs[index], strTableIdx, strTableIdx);
                    }
                    else
                    {
                        //fourth columns OID
                        snmpVar = new Variable(alarmHistTableMibs[index], "0.0.0", strTableIdx);
                    }
                    if (snmpVar != null)
                    {
                        snmpAgent.Variables.Remove(snmpVar.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("SnmpLayer: RemoveAlarmHistoryRow failed to remove row {0}: {1}", rowIndex, ex.Message);
            }
            return ErrorCodes.Success;
        }
    }
}
