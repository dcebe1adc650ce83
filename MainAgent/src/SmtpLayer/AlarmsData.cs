/*
 * Loads the alarm definitions table from a semicolon-separated file in the config folder into a
 * lookup keyed by MIB name. Init loads it once and throws ConfigurationErrorsException if the file
 * cannot be read. ReadAlarmsInfo builds a fresh map, records rejected lines in an error list and
 * an error file, then swaps the new map in. GetAlarmInfoByMibName reads the current map under a
 * lock.
 */
using MainAgent.Model.Cache;
using MainAgent.ServerLogic;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace MainAgent.SmtpLayer
{
    internal class AlarmsData
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile AlarmsData _instance = null;
        private static readonly object _syncRoot = new object();
        Dictionary<string, AlarmInfo> _mibNameAlarmInfoMap;
        /// <summary>
        /// Messages for the lines rejected by the last ReadAlarmsInfo call; the list is replaced on
        /// each call and returned as a copy by GetReadErrorLine.
        /// </summary>
        List<string> _AlarmParseErrorList;

        public AlarmsData()
        {
            _mibNameAlarmInfoMap = new Dictionary<string, AlarmInfo>();
        }

        public static AlarmsData Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("AlarmsData: Starting...");
                                _instance = new AlarmsData();
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "AlarmsData: Error");
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        public void Init()
        {
            log.Info("AlarmsData: Init");
            if (!ReadAlarmsInfo())
            {
                log.Error("AlarmsData: Init failed - component exit");
                throw new ConfigurationErrorsException("AlarmsData failed to load alarms from configuration file");
            }
        }

        /// <summary>
        /// Returns false when the name is not defined, leaving alarmData at its default.
        /// </summary>
        public bool GetAlarmInfoByMibName(string name, out AlarmInfo alarmData)
        {
            lock (_mibNameAlarmInfoMap)
            {
                return _mibNameAlarmInfoMap.TryGetValue(name, out alarmData);
            }
        }

        /// <summary>
        /// Returns false when reading the file throws, for example because the file is missing, and
        /// the previous map then stays in use. Bad lines are skipped and reported rather than
        /// failing the read.
        /// </summary>
        public bool ReadAlarmsInfo()
        {
            Dictionary<string, AlarmInfo> map = new Dictionary<string, AlarmInfo>();
            _AlarmParseErrorList = new List<string>();
            List<string> badLines = new List<string>();
            string alarmsInfoFile = "";
            try
            {
                alarmsInfoFile = Path.Combine(ServerLogicDefs.ConfigFolder, ServerLogicDefs.AlarmsInfoFileName);
                string[] linesFromFile = File.ReadAllLines(alarmsInfoFile);

                // The first line is a header and is never parsed.
                var linesFromFileWithoutFirst = linesFromFile.Skip(1);
                log.Info("AlarmsData: ReadAlarmsInfo file {0} has {1} alarms definitions.", alarmsInfoFile, linesFromFile.Length-1);
                int count = 0;
                foreach (string line in linesFromFileWithoutFirst)
                {
                    count++;

                    // Each line must split into exactly NumOfAlarmInfoFields parts, even though
                    // only the first three are used; a trailing ';', for example, adds one empty
                    // field and changes the count.
                    string[] lineData = line.Split(';');

                    if (lineData.Length != ServerLogicDefs.NumOfAlarmInfoFields)
                    {
                        log.Error("AlarmsData: ReadAlarmsInfo invalid line data {0}", line);
                        badLines.Add(line);
                        _AlarmParseErrorList.Add(string.Format("Line {0}: invalid number of fields", count+1));
                        continue;
                    }

                    try
                    {
                        AlarmInfo info = new AlarmInfo
                        {
                            MibName = lineData[0],
                            AlarmName = lineData[1],
                            Oid = lineData[2],
                        };
                        // A repeated MIB name makes Add throw; the later line is reported as a
                        // parse error and the first definition is kept.
                        map.Add(info.MibName, info);
                    }
                    catch (Exception ex)
                    {
                        log.Error("AlarmsData: ReadAlarmsInfo failed to parse line {0}, {1}", line, ex.Message);
                        _AlarmParseErrorList.Add(string.Format("Line {0}: {1} parse error", count + 1, lineData[0]));
                        badLines.Add(line);
                    }
                }
                log.Info("AlarmsData: ReadAlarmsInfo succeed.");
            }
            catch (Exception e)
            {
                log.Error("AlarmsData: ReadAlarmsInfo failed to alarms info file {0}, {1}", alarmsInfoFile, e.Message);
                return false;
            }

            // The error file is recreated so that it holds only the lines rejected by this read.
            if (badLines.Count > 0)//write all errors lines in new file.
            {
                string alarmsConfigErrFile = Path.Combine(ServerLogicDefs.ConfigFolder, ServerLogicDefs.AlarmsConfigErrFileName);
                if (File.Exists(alarmsConfigErrFile))
                {
                    File.Delete(alarmsConfigErrFile);
                    log.Info("AlarmsData: ReadAlarmsInfo error file {0} has been deleted.", alarmsConfigErrFile);
                }
                File.WriteAllLines(alarmsConfigErrFile, badLines.ToArray());
            }

            // The map is filled completely before being swapped in, so a lookup sees either the
            // old map or the whole new one.
            lock (_mibNameAlarmInfoMap)
            {
                _mibNameAlarmInfoMap = map;
            }

            return true;
        }

        public string[] GetReadErrorLine()
        {
            return _AlarmParseErrorList.ToArray();
        }
    }
}
