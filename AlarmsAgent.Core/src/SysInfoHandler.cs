using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestClient;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace AlarmsAgent.Core
{
    /// <summary>
    /// Describes this machine to the manager: it answers GET api/systemInfo and posts the same
    /// information to the manager at start, retrying until the manager takes it.
    /// </summary>
    public class SysInfoHandler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private CancellationTokenSource _cts;

        /// <summary>
        /// UpTime is the time the machine started, as "MM/dd/yyyy HH:mm:ss"; the FQDN is the one the
        /// alarm posts name the agent by.
        /// </summary>
        public async Task<SystemInformation> GetSystemInformation()
        {
            IPHostEntry hostEntry = await Dns.GetHostEntryAsync(Environment.MachineName);
            DateTime startTime = DateTime.Now.Subtract(TimeSpan.FromMilliseconds(Environment.TickCount64));

            return new SystemInformation
            {
                MachineFqdn = hostEntry.HostName,
                IpAddresses = GetIpAddresses(),
                OsVersion = RuntimeInformation.OSDescription,
                ComponentType = AppConfig.Instance.SystemConfig.ServerType,
                UpTime = startTime.ToString("MM/dd/yyyy HH:mm:ss")
            };
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            Task.Run(() => PostSystemInfo(_cts.Token));
        }

        public void Stop()
        {
            _cts?.Cancel();
        }

        private async Task PostSystemInfo(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    SystemInformation info = await GetSystemInformation();
                    var managerRestClient = new ManagerRestClient(new RestConfig
                    {
                        BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl,
                        RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
                    });
                    await managerRestClient.PostSystemInfo(info);
                    return;
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "SysInfoHandler: failed to send system info, retrying in {0} ms", AppConfig.Instance.SystemConfig.WaitBetweenSysInfoRequestsMiliseconds);
                }

                try
                {
                    await Task.Delay(AppConfig.Instance.SystemConfig.WaitBetweenSysInfoRequestsMiliseconds, token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The IPv4 addresses of the interfaces that are up, loopback last.
        /// </summary>
        private List<string> GetIpAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .OrderBy(a => IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .ToList();
        }
    }
}
