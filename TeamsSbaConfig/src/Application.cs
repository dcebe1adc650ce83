using NLog;
using System;
using System.Collections.Generic;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.License;
using TeamsSbaConfig.Monitor;
using TeamsSbaConfig.Util;
using TeamsSbaConfig.WebServer;

namespace TeamsSbaConfig
{
    /// <summary>
    /// The service: logging, the REST server on listeningUrl, then the components in order; the stop
    /// stops the components in reverse, then the server.
    /// </summary>
    public class Application
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly List<IAppComponent> _components = new List<IAppComponent>();
        private IDisposable _webApp;

        /// <summary>
        /// Whether this process runs the service: from the service start to its stop.
        /// </summary>
        public static bool IsRunningAsService { get; private set; }

        public void Start()
        {
            log.Info("Application: starting");
            IsRunningAsService = true;
            NlogUtils.InitSyslogTarget();

            string url = AppConfig.Instance.SystemConfig.listeningUrl;
            _webApp = WebServerStartup.Start(url);
            log.Info("Application: listening on '{0}'", url);

            StartComponent(new AlarmsComponent());
            StartComponent(new LicenseComponent());
            StartComponent(new ExternalNicsTeam());
            StartComponent(new ExternalIPConfig());
            StartComponent(new InternalPrivateNetwork());
            StartComponent(new SelfSignedCertificateConfig());
            log.Info("Application: started");
        }

        public void Stop()
        {
            log.Info("Application: stopping");
            for (int i = _components.Count - 1; i >= 0; i--)
            {
                try
                {
                    _components[i].Stop();
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Application: failed to stop '{0}'", _components[i].Name);
                }
            }
            _components.Clear();
            _webApp?.Dispose();
            _webApp = null;
            IsRunningAsService = false;
            log.Info("Application: stopped");
        }

        private void StartComponent(IAppComponent component)
        {
            log.Info("Application: starting '{0}'", component.Name);
            component.Start();
            _components.Add(component);
        }
    }
}
