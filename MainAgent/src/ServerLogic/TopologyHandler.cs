/*
 * Singleton cache of system components read from the database. Other code looks components up in
 * it by fqdn and pushes their severity into SNMP. Init must run first: until then the cache is an
 * empty list, so lookups fail and EventsHandler builds no suppression lists from it. All lookups
 * use a case-sensitive Equals on the fqdn and take the first match. EncryptValue and DecryptValue
 * are a GZip-plus-Base64 round trip of a UTF-8 string, with no key.
 */
using MainAgent.Model.DBObjects;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.SnmpLayer;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MainAgent.ServerLogic
{
    public class TopologyHandler : IDisposable
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile TopologyHandler _instance = null;
        static object _syncRoot = new Object();

        private ESeverityType _systemSeverity;
        /// <summary>
        /// Returns the live list reference, not a copy. A reload swaps in a new list, so callers
        /// holding the old one keep seeing the old contents.
        /// </summary>
        public List<SystemComponents> CachedComponents { get { return _cachedComponents; } }
        private List<SystemComponents> _cachedComponents;

        public TopologyHandler()
        {
            _cachedComponents = new List<SystemComponents>();
            _systemSeverity = ESeverityType.Cleared;
        }
       

        /// <summary>
        /// Same double-checked locking as the other handlers: a constructor failure is logged and
        /// rethrown, and the next access retries.
        /// </summary>
        public static TopologyHandler Instance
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
                                log.Info("TopologyHandler: Starting...");
                                _instance = new TopologyHandler();
                               
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "TopologyHandler: Error");
                                throw;

                            }
                        }
                    }
                }

                return _instance;
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
            }
        }

        public void Init()
        {
            LoadComponentsFromDB();
        }


        /// <summary>
        /// Replaces the whole list reference instead of changing it in place; CachedComponents
        /// returns the same field.
        /// </summary>
        public void LoadComponentsFromDB()
        {
            _cachedComponents = DBUtils.GetAllSystemComponents();
        }

        public List<SystemComponents> GetSystemComponents()
        {
            return _cachedComponents;
        }

        
        /// <summary>
        /// The admin and Ovoc connector keys return before the lookup, so they never touch a
        /// topology row. An unknown fqdn is only logged and does not throw.
        /// </summary>
        internal void UpdateComponentSeverity(string fqdn, ESeverityType severity)
        {
            if (fqdn.Equals(ServerLogicDefs.AdminFqdn) || fqdn.Equals(ServerLogicDefs.OvocConnectorFqdn))
            {
                return;
            }
            SystemComponents component = _cachedComponents.Find(c => c.fqdn.Equals(fqdn));
            if (component != null)
            {
                component.status = severity;
                SnmpEngine.Instance.UpdateTopologyRowStatus(component.id, severity);
            }
            else
            {
                log.Error("TopologyHandler: UpdateComponentSeverity FDDN '{0}' not found.", fqdn);
            }
        }

        internal void UpdateSnmpLayer()
        {
            foreach (var component in _cachedComponents)
            {
                SnmpEngine.Instance.UpdateTopologyRow(component);
                log.Info("TopologyHandler: UpdateSnmpLayer FDDN '{0}' added to table.", component.fqdn);
            }
        }

        /// <summary>
        /// Returns "" for an unknown fqdn, so callers building Source strings get an empty name
        /// segment rather than an exception.
        /// </summary>
        internal string GetComponentName(string fqdn)
        {
            SystemComponents component = _cachedComponents.Find(c => c.fqdn.Equals(fqdn));
            if (component != null)
            {
                return component.name;
            }
            else
                log.Error("TopologyHandler: GetComponentName FDDN '{0}' not found.", fqdn);
            return "";
        }

        /// <summary>
        /// Returns null for an unknown fqdn after logging it; callers must check.
        /// </summary>
        internal SystemComponents GetComponent(string fqdn)
        {
            SystemComponents component = _cachedComponents.Find(c => c.fqdn.Equals(fqdn));
            if (component != null)
            {
                return component;
            }
            else
                log.Error("TopologyHandler: GetComponent FDDN '{0}' not found.", fqdn);
            return null;
        }

        /// <summary>
        /// Keeps the value locally and also writes it to the system severity MIB as its integer
        /// enum value.
        /// </summary>
        internal void UpdateSystemSeverity(ESeverityType systemSeverity)
        {
            _systemSeverity = systemSeverity;
            SnmpEngine.Instance.SetMibValue(SnmpDefs.SysSeverityMib, (int)systemSeverity);
        }

        /// <summary>
        /// Base64-decodes, gunzips, then reads the bytes as UTF-8. Invalid Base64 throws
        /// FormatException; data that is not gzip throws InvalidDataException.
        /// </summary>
        public static string DecryptValue(string value)
        {
            var bytes = Convert.FromBase64String(value);
            using (var output = new MemoryStream())
            using (var input = new MemoryStream(bytes))
            using (var gs = new GZipStream(input, CompressionMode.Decompress, true))
            {
                gs.CopyTo(output);
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }


        /// <summary>
        /// The GZip stream is disposed by the inner using before ToArray, which flushes its final
        /// block and footer into output. leaveOpen keeps output readable after that. Decrypting the
        /// result with DecryptValue returns the original string.
        /// </summary>
        public static string EncryptValue(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            using (var output = new MemoryStream())
            {
                using (var gs = new GZipStream(output, CompressionMode.Compress, true))
                {
                    gs.Write(bytes, 0, bytes.Length);
                }
                bytes = output.ToArray();
                return Convert.ToBase64String(bytes);
            }
        }
    }
}
