using MainAgent.Config;
using MainAgent.ServerLogic;
using NLog;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Xml;

namespace MainAgent.PowerShellLayer
{
    /// <summary>
    /// The runspace pool local scripts share (minPowerShellRunspaces to maxPowerShellRunspaces)
    /// and the credentials remote scripts use, read from the setup configuration file.
    /// </summary>
    public class PowerShellSettings : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile PowerShellSettings _instance = null;
        private static readonly object _syncRoot = new object();

        public RunspacePool RunspacePool { get; private set; }

        private PowerShellSettings()
        {
            RunspacePool = RunspaceFactory.CreateRunspacePool(AppConfig.Instance.SystemConfig.minPowerShellRunspaces, AppConfig.Instance.SystemConfig.maxPowerShellRunspaces);
            RunspacePool.Open();
            log.Info("PowerShellSettings: runspace pool opened ({0}-{1})", AppConfig.Instance.SystemConfig.minPowerShellRunspaces, AppConfig.Instance.SystemConfig.maxPowerShellRunspaces);
        }

        public static PowerShellSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new PowerShellSettings();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// DOMAIN\user and password of the setup configuration file (ServerLogicDefs.SetupFilePath).
        /// </summary>
        public PSCredential GetCredentials
        {
            get
            {
                XmlDocument setup = new XmlDocument();
                setup.Load(ServerLogicDefs.SetupFilePath);
                string domain = setup.SelectSingleNode(ServerLogicDefs.DomainXpath)?.InnerText;
                string userName = setup.SelectSingleNode(ServerLogicDefs.UsernameXpath)?.InnerText;
                string password = setup.SelectSingleNode(ServerLogicDefs.PasswordXpath)?.InnerText ?? "";
                return new PSCredential(string.IsNullOrEmpty(domain) ? userName : domain + "\\" + userName, new NetworkCredential("", password).SecurePassword);
            }
        }

        public void Dispose()
        {
            RunspacePool?.Dispose();
        }
    }
}
