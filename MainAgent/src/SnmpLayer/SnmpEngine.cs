using Dart.Snmp;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.Model.Rest;
using MainAgent.Model.Cache;
using System;
using NLog;
using System.Net.Sockets;
using System.Net;
using System.IO;
using RestModel.Model;
using System.ComponentModel;
using MainAgent.Model.DBObjects;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using MainAgent.Config;
using Array=System.Array;
using IPEndPoint=Dart.Snmp.IPEndPoint;

namespace MainAgent.SnmpLayer
{
    class SnmpEngine : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile SnmpEngine _instance = null;
        private static object _syncRoot = new Object();
        private static object _syncAccess = new Object();
        private IContainer components = null;
        private Agent _snmpAgent = null;
        private SnmpMibValues _snmpMibValues = new SnmpMibValues();
        private SnmpTraps _snmpTraps = new SnmpTraps();
        private SnmpRequestHandler _requestHandler = new SnmpRequestHandler();
        private bool _isInit = false;
        public bool IsSnmpV3 { get; private set; }
        private IPEndPoint _localEndPoint;
        private IPEndPoint _emsTrapDestination;
        private IPEndPoint _emsKeepAliveDestination;
        private string _communityRead;
        private string _communityWrite;

        public SnmpEngine()
        {
            components = new System.ComponentModel.Container();
            _snmpAgent = new Agent(components);
        }

        public static SnmpEngine Instance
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
                                log.Info("SnmpEngine: Starting...");
                                _instance = new SnmpEngine();
                            }
                            catch(Exception ex)
                            {
                                log.Fatal(ex, "SnmpEngine: Error");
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
                _snmpAgent.Close();
            }
        }

        // SNMP init, load the MIB files and start the agent
        public void Init()
        {
            int status = ErrorCodes.Success;

            
            status = LoadConfigurationValues();
            if (ErrorCodes.Success != status)
            {
                log.Error("SnmpLayer: SNMP has no configuration values - SNMP not started!!!");
                return;
            }

            LoadMibFiles();

            if (ErrorCodes.Success != _snmpMibValues.Init(_snmpAgent))
            {
                log.Error("SnmpLayer: SNMP mib init failed - SNMP not started!!!");
                return;
            }

            _requestHandler.Init(_snmpAgent);
            _snmpTraps.Init(this);

            log.Info("SnmpLayer: start the stack agent");
            _snmpAgent.Start(new RequestReceived(RequestHandler), _localEndPoint);

            _snmpTraps.SendInitialTraps();
            _isInit = true;
        }

        /// <summary>
        /// Inits only MIB OID values
        /// </summary>
        /// <returns></returns>
        public bool InitMibDefs()
        {
            return _snmpMibValues.InitMibDefs();
        }

        // Add new trap
        public int SendTrap(TrapData trap)
        {
            if (!_isInit)
            {
                log.Error("SnmpLayer: SNMP layer is not initialized - Alarm Dropped!!!!!");
                return ErrorCodes.NoContent;
            }

            return _snmpTraps.HandleTrap(trap, _snmpAgent);
        }

        // Send mib2 trap
        public int SendTrap(Trap2Message trapMessage, bool isKeepAlive = false)
        {
            if (trapMessage.Version == SnmpVersion.Three)
            {
                trapMessage.Security.User = _snmpAgent.Security.AuthoritativeEngine.Users.ElementAt(0).Value;
            }
 
            return _snmpAgent.Send(trapMessage, isKeepAlive ? _emsKeepAliveDestination : _emsTrapDestination);
        }

        public int SetMibValue(string mibName, string value)
        {
            if (!_isInit)
            {
                return ErrorCodes.NoContent;
            }

            return _snmpMibValues.SetMibValue(_snmpAgent, mibName, value);
        }

        public int SetMibValue(string mibName, int value)
        {
            if (!_isInit)
            {
                return ErrorCodes.NoContent;
            }

            return SnmpMibValues.SetMibValue(_snmpAgent, mibName, value);
        }

        public int UpdateTopologyRowStatus(int id, ESeverityType severity)
        {
            if (!_isInit)
            {
                return ErrorCodes.NoContent;
            }

            return _snmpMibValues.UpdateTopologyRowStatus(_snmpAgent, id, severity);
        }

        public int UpdateTopologyRow(SystemComponents component)
        {
            if (!_isInit)
            {
                return ErrorCodes.NoContent;
            }

            return _snmpMibValues.UpdateTopologyRow(_snmpAgent, component);
        }

        public int RemoveTopologyRow(int id)
        {
            if (!_isInit)
            {
                return ErrorCodes.NoContent;
            }

            return _snmpMibValues.RemoveTopologyRow(_snmpAgent, id);
        }

        #region Private Function


        public int LoadConfigurationValues()
        {            
            _localEndPoint = new IPEndPoint(IPAddress.Any, AppConfig.Instance.SystemConfig.localSnmpPort);

            EmsSettingsModel emsSnmpSettings = DbUtilsWrapper.GetSnmpSettings();
            if (emsSnmpSettings == null)
            {
                return ErrorCodes.DBFailure;
            }

            string serialNumber = DBUtils.GetSettingByName(DbDefs.SerialNumberKey);
            if (serialNumber.Length < 6)
            {
                log.Info("SnmpLayer: LoadConfigurationValues Serial Number '{0}' is invalid", serialNumber);
                return ErrorCodes.DBFailure;
            }

            _emsKeepAliveDestination = new IPEndPoint(emsSnmpSettings.EmsAddress, emsSnmpSettings.EmsKeepAlivePort);
            _emsTrapDestination = new IPEndPoint(emsSnmpSettings.EmsAddress, emsSnmpSettings.EmsTrapPort);

            string id = serialNumber + serialNumber;
            _snmpAgent.Security.AuthoritativeEngine.Id = Encoding.ASCII.GetBytes(id.Substring(0, 12));
            IsSnmpV3 = emsSnmpSettings.SnmpProtocol.Equals(SnmpDefs.Version3Key);
            if (!IsSnmpV3)
            {
                log.Info("SnmpLayer: Using SNMP V2");
                _communityRead = emsSnmpSettings.CommunityRead;
                _communityWrite = emsSnmpSettings.CommunityWrite;
                if (emsSnmpSettings.SecurityName != null)
                {
                    log.Info("SnmpLayer: Removing SNMP V3 definitions SecurityName={0}", emsSnmpSettings.SecurityName);
                    _snmpAgent.Security.AuthoritativeEngine.Users.Remove(emsSnmpSettings.SecurityName);
                }
            }
            else
            {
                log.Info("SnmpLayer: Using SNMP V3");
                // The traps go out as the first user, so the user of the new settings is the only one.
                _snmpAgent.Security.AuthoritativeEngine.Users.Clear();
                _snmpAgent.Security.AuthoritativeEngine.Users.Add(emsSnmpSettings.SecurityName ,new User(emsSnmpSettings.SecurityName, emsSnmpSettings.AuthenticationKey, (Dart.Snmp.AuthenticationProtocolType)emsSnmpSettings.AuthenticationProtocol, emsSnmpSettings.PrivateKey, (Dart.Snmp.PrivateProtocolType)emsSnmpSettings.PrivateProtocol));
                log.Info("SnmpLayer: Removing SNMP V2 definitions");
                _communityRead = "";
                _communityWrite = "";
            }
            return ErrorCodes.Success;
        }

        public void RequestHandler(Agent source, RequestMessage request, object notUsed)
        {
            ErrorStatus error = ErrorStatus.Okay;

            if(request.Version == SnmpVersion.One)
            {
                return;
            }

            if (request.Version == SnmpVersion.Two)
            {
                if (IsSnmpV3)
                {
                    log.Warn("SnmpLayer: Recieve a SNMP V2 message while V3 is in use");
                    return;
                }
                if (request is SetMessage)
                {
                    if (request.Community != _communityWrite)
                    {
                        log.Warn("SnmpLayer: Recieve set message with invalid community");
                        return;
                    }
                }
                else if (request.Community != _communityRead)
                {
                    if (IsSnmpV3)
                    {
                        log.Warn("SnmpLayer: Recieve a SNMP V2 message while V3 is in use");
                        return;
                    }
                    log.Warn("SnmpLayer: Recieve get message with invalid community");
                    return;
                }
            }

            if (request is SetMessage)
            {
                lock (_syncAccess)
                {
                    error = _requestHandler.ParseRequest(_snmpAgent, request);
                }
            }

            ResponseMessage response = _snmpAgent.CreateResponse(request);
            response.ErrorStatus = error;
            Console.WriteLine(request.ToString());
            _snmpAgent.Send(response, request.Origin);
        }

        public long GetSysUpTime()
        {
            return _snmpAgent.SysUpTime;
        }

        public MibNode GetMib(string name)
        {
            return _snmpAgent.Mib[name];
        }

        private int LoadMibFiles()
        {
            log.Info("SnmpLayer: LoadMibFiles");

            try
            {
                var files = Directory.GetFiles("Mibs");
                foreach (var file in files)
                {
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        _snmpAgent.Mib.Parse(stream);
                    }
                    
                    log.Info("SnmpLayer: Add 'Mib' file {0}", file);
                }

                _snmpAgent.Mib.GenerateNodes();
            }
            catch(IOException ex)
            {
                log.Warn("SnmpLayer: LoadMibFiles failed to access 'Mibs' folder {0}", ex.Message);
                return ErrorCodes.NotFound;
            }

            return ErrorCodes.Success;
        }

        #endregion
    }
}
