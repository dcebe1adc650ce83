/*
 * Watches a configured set of Windows services on a repeating timer and posts to a manager REST
 * endpoint only those services whose non-running state is new or has changed, each tagged with a
 * severity. Init fills the name set and the severity map from Controller.AlarmsConfig and then
 * starts the timer. Each tick calls Start, which lists the machine's services, filters them
 * through GetServices and CheckIfNeedUpdateService, posts the result, and only after a successful
 * post records the new states with UpdateServicesMemory. GetAllNotRunningServices and
 * GetServicesStatus build on-demand snapshots of the watched services without touching the
 * recorded states, and they lock against each other but not against Start. Dispose stops the timer
 * and empties all three collections.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestClient;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace AlarmsAgent.Core.Alarms.Services
{
    /// <summary>
    /// Class ServicesManager
    /// </summary>
    public class ServicesManager : IDisposable, IAlarm
    {
        #region Const / Static Members

        /// <summary>
        /// A reserved key in _servicesSeverity for the fallback severity. A service with this exact
        /// name would collide with it.
        /// </summary>
        public const string c_defaultSeverity = "defaultSeverityKey";

        #endregion


        #region Members

        /// <summary>
        /// The last known state of each watched service that was not running, plus whether it was
        /// reported. Used to send only changes.
        /// </summary>
        private ConcurrentDictionary<string, ServiceStatusExpanded> _servicesStatus;
        /// <summary>
        /// Severity per watched service name, plus one c_defaultSeverity entry when a severity list
        /// is configured; it is written only during Init and read afterwards from timer threads.
        /// </summary>
        private readonly Dictionary<string, ESeverityType> _servicesSeverity;
        /// <summary>
        /// Used as a set of the watched service names, and every value is null. Lookups use the
        /// default string comparer, so names must match exactly, including case.
        /// </summary>
        private readonly Dictionary<string, string> _servicesWhiteList;
        /// <summary>
        /// Created in InitTimer and stays null until Init runs.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// 1 while a Start pass runs. This lets overlapping timer ticks skip instead of running in
        /// parallel.
        /// </summary>
        private int _serviceMgrRunning;

        /// <summary>
        /// Taken by the two snapshot methods only, so those two never enumerate services at the
        /// same time.
        /// </summary>
        private object _sync = new object();

        #endregion


        #region C'Tor

        /// <summary>
        /// Only empty collections are created here, so nothing is watched until Init loads the
        /// configuration.
        /// </summary>
        public ServicesManager()
        {
            this._servicesStatus = new ConcurrentDictionary<string, ServiceStatusExpanded>();
            this._servicesSeverity = new Dictionary<string, ESeverityType>();
            this._servicesWhiteList = new Dictionary<string, string>();
        }

        #endregion


        #region Init. Closing Functions

        /// <summary>
        /// The flag lives on the shared configuration object, so every reader of
        /// Controller.AlarmsConfig sees the new value.
        /// </summary>
        public void SetOnOff(bool isOn)
        {
            Controller.AlarmsConfig.services.isOn = isOn;
        }

        public bool IsOn()
        {
            return Controller.AlarmsConfig.services.isOn;
        }

        /// <summary>
        /// The whitelist and severity map are filled before the timer starts, so the first tick
        /// already sees the configured names and severities.
        /// </summary>
        public void Init()
        {
            InitDic(this._servicesWhiteList, Controller.AlarmsConfig.services.servicesWhiteList);
            InitServicesSeverity();
            InitTimer();

            log.Info("Alarm '{0}' initiated successfully", EAlarams.Services);
        }

        public async Task Start()
        {
            // Only one caller gets from 0 to 1. Others return at once, and the flag is reset in
            // finally.
            if (Interlocked.CompareExchange(ref _serviceMgrRunning, 1, 0) == 0)
            {
                try
                {
                    // Returns a new controller for each service on the local machine, and every
                    // one of them is disposed below.
                    ServiceController[] services = ServiceController.GetServices();
                    List<ServiceItem> servicesResponse;
                    if (services != null)
                    {
                        // Holds only the watched services that need reporting on this pass, so an
                        // empty list means no post is made.
                        servicesResponse = GetServices(services);
                        try
                        {
                            if (servicesResponse.Count > 0)
                            {
                                // A client is built on each pass from the current system
                                // configuration, so a changed base URL or timeout is used on the
                                // next pass.
                                var managerAlarmsClient = new ManagerRestClient(new RestConfig
                                {
                                    BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl,
                                    RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
                                });

                                ServicesAlarm alarm = new ServicesAlarm
                                {
                                    Services = servicesResponse
                                };
                                // If the post throws, the memory is left unchanged, so the same
                                // changes are found and sent again on the next pass.
                                await managerAlarmsClient.PostServicesAlarm(alarm);

                                // only when client step alarm in Manager update dic
                                UpdateServicesMemory(servicesResponse);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex, "error in sending service alarm to main agent");
                        }
                        // Disposal comes after the inner try, so it still runs when the post
                        // fails.
                        for (int i = 0; i < services.Length; ++i)
                        {
                            try
                            {
                                // Every controller returned by GetServices holds a handle and is
                                // disposed here, whether or not it was watched.
                                services[i].Dispose();
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "error disposing service");
                            }
                        }
                        // The finally block below still resets the running flag on this and every
                        // other return.
                        return;
                    }
                    // GetServices is not called when the array is null, so nothing is posted or
                    // recorded on this pass.
                    log.Warn("services is null???");
                    return;
                }
                catch (Exception ex)
                {
                    log.Error(ex, "error in ServicesManager, Run");
                    return;
                }
                finally
                {
                    // The finally block runs after the awaited post completes, so the flag stays
                    // at 1 for the whole pass, including network time.
                    _serviceMgrRunning = 0;
                }
            }
        }

        /// <summary>
        /// Reports every watched service that is not running, whether or not it was reported
        /// before. For example, with A Running and B Stopped on the whitelist, only B is returned,
        /// with B's configured severity or the default. Errors are logged and rethrown to the
        /// caller.
        /// </summary>
        public List<ServiceItem> GetAllNotRunningServices()
        {
            List<ServiceItem> servicesList = new List<ServiceItem>();
            try
            {
                lock (_sync)
                {
                    ServiceController[] services = ServiceController.GetServices();
                    if (services != null)
                    {
                        ESeverityType severity;
                        foreach (ServiceController service in services)
                        {
                            if (this._servicesWhiteList.ContainsKey(service.ServiceName))
                            {
                                // Refresh discards cached property values, so Status and StartType
                                // are read as they are now.
                                service.Refresh();
                                if (service.Status != ServiceControllerStatus.Running)
                                {
                                    log.Info("found service '{0}', start type '{1}', status '{2}'", service.ServiceName, service.StartType, service.Status);
                                    // Looks the service up as if it were Stopped, so any
                                    // non-running state gets its configured or default severity.
                                    severity = GetSeverity(service.ServiceName);
                                    ServiceItem serviceStatus = new ServiceItem
                                    {
                                        ServiceName = service.ServiceName,
                                        StartMode = service.StartType,
                                        Status = service.Status,
                                        Severity = severity
                                    };

                                    servicesList.Add(serviceStatus);
                                }
                            }
                        }
                        // If the loop above throws, this disposal is skipped and the exception
                        // reaches the outer catch.
                        for (int i = 0; i < services.Length; ++i)
                        {
                            try
                            {
                                services[i].Dispose();
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "error disposing service");
                            }
                        }
                    }
                    else
                    {
                        log.Warn("services is null???");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetServicesResponse");
                throw;
            }

            return servicesList;
        }

        /// <summary>
        /// Returns every watched service regardless of state, with display name, start type and
        /// dependents, and leaves the recorded states untouched.
        /// </summary>
        public List<ServiceStatus> GetServicesStatus()
        {
            List<ServiceStatus> servicesList = new List<ServiceStatus>();

            try
            {
                lock (_sync)
                {
                    ServiceController[] services = ServiceController.GetServices();
                    if (services != null)
                    {
                        foreach (ServiceController service in services)
                        {
                            if (this._servicesWhiteList.ContainsKey(service.ServiceName))
                            {
                                service.Refresh();
                                ServiceStatus serviceStatus = new ServiceStatus
                                {
                                    Name = service.ServiceName,
                                    Status = service.Status,
                                    DisplayName = service.DisplayName,
                                    StartType = service.StartType
                                };
                                // Only the service names of dependents are returned.
                                if (service.DependentServices != null && service.DependentServices.Length > 0)
                                {
                                    List<string> DependentServicesEasy = new List<string>();
                                    foreach (ServiceController item in service.DependentServices)
                                    {
                                        DependentServicesEasy.Add(item.ServiceName);
                                    }
                                    // When a service has no dependents, DependentServices keeps
                                    // whatever value ServiceStatus gives it by default.
                                    serviceStatus.DependentServices = DependentServicesEasy.ToArray();
                                }
                                servicesList.Add(serviceStatus);
                            }
                        }
                        for (int i = 0; i < services.Length; ++i)
                        {
                            try
                            {
                                services[i].Dispose();
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "error disposing service");
                            }
                        }
                    }
                    else
                    {
                        log.Warn("services is null???");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetServicesStatus");
                throw;
            }

            return servicesList;
        }

        /// <summary>
        /// Errors from the cleanup are logged and not thrown, so Dispose never fails for the
        /// caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in Dispose");
            }
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Only managed cleanup exists, so a call with disposing false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // free managed resources
                    StopTimer();
                    // Once these are cleared, a tick that is still pending finds an empty
                    // whitelist and reports nothing.
                    this._servicesStatus.Clear();
                    this._servicesSeverity.Clear();
                    this._servicesWhiteList.Clear();

                    log.Info("Alarm '{0}' stopped successfully", EAlarams.Services);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in Dispose");
            }
        }

        /// <summary>
        /// Empty and null entries are skipped. A duplicate entry makes Add throw, and the catch
        /// ends the loop. For example, A, "", A, B adds A, skips "", throws on the second A, and
        /// never adds B.
        /// </summary>
        private void InitDic(Dictionary<string, string> dic, string[] configList)
        {
            try
            {
                if (configList != null)
                {
                    foreach (string strItem in configList)
                    {
                        if (!string.IsNullOrEmpty(strItem))
                            dic.Add(strItem, null);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in InitDic");
            }
        }

        /// <summary>
        /// Entries without a name are skipped. A duplicate name makes Add throw, which ends the
        /// loop and also skips adding the default entry after it.
        /// </summary>
        private void InitServicesSeverity()
        {
            try
            {
                alarmsServicesService[] temp = Controller.AlarmsConfig.services.severityList;
                if (temp != null)
                {
                    foreach (alarmsServicesService service in temp)
                    {
                        string serviceName = service.name;
                        ESeverityType severity = service.severity;
                        if (!string.IsNullOrEmpty(serviceName))
                            this._servicesSeverity.Add(serviceName, severity);
                    }
                    // The default is added only when severityList exists. Without it, unlisted
                    // services fall back to Good.
                    this._servicesSeverity.Add(c_defaultSeverity, Controller.AlarmsConfig.services.defaultSeverity);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in InitServicesSevirity");
            }
        }

        /// <summary>
        /// System.Timers.Timer repeats by default, so Elapsed fires every interval until StopTimer.
        /// The Timer constructor throws when the interval is zero or less, so checkIntervalSeconds
        /// must be at least 1.
        /// </summary>
        private void InitTimer()
        {
            // Seconds are converted to milliseconds. For example, 60 becomes 60000.
            this._timer = new Timer(new TimeSpan(0, 0, Controller.AlarmsConfig.services.checkIntervalSeconds).TotalMilliseconds);
            this._timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            this._timer.Start();
        }

        /// <summary>
        /// The field is not set to null afterwards, so a second call unsubscribes, stops and
        /// disposes the same timer again.
        /// </summary>
        private void StopTimer()
        {
            if (this._timer != null)
            {
                // Removing with a new delegate instance works because delegate equality compares
                // target and method.
                this._timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                this._timer.Stop();
                this._timer.Dispose();
            }
        }

        /// <summary>
        /// Collects the watched services that CheckIfNeedUpdateService flags, each with the
        /// severity for its current status. An exception ends the loop, and the items gathered
        /// before it are still returned and posted.
        /// </summary>
        private List<ServiceItem> GetServices(ServiceController[] services)
        {
            List<ServiceItem> servicesList = new List<ServiceItem>();
            try
            {
                foreach (ServiceController service in services)
                {
                    if (this._servicesWhiteList.ContainsKey(service.ServiceName))
                    {
                        service.Refresh();
                        if (CheckIfNeedUpdateService(service))
                        {
                            ESeverityType severity = GetSeverity(service.ServiceName, service.Status);
                            ServiceItem item = new ServiceItem();
                            item.ServiceName = service.ServiceName;
                            item.StartMode = service.StartType;
                            item.Status = service.Status;
                            item.Severity = severity;
                            servicesList.Add(item);
                            log.Info("Alarm services: service '{0}', start mode '{1}', status '{2}', severity '{3}'",
                                service.ServiceName,
                                service.StartType,
                                service.Status,
                                severity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetGeneralAlarms");
            }

            return servicesList;
        }

        /// <summary>
        /// For example, if A is mapped to X and the default is Y: A Stopped gives X, unlisted B
        /// Paused gives Y, and A Running gives Good without any lookup.
        /// </summary>
        private ESeverityType GetSeverity(string serviceName, ServiceControllerStatus status)
        {
            ESeverityType severity = ESeverityType.Good;
            try
            {
                // A running service is always Good. Otherwise the per-service value is used, then
                // the default entry, and Good if neither is found.
                if (status != ServiceControllerStatus.Running)
                {
                    // Each failed TryGetValue writes default(ESeverityType) into severity, so
                    // after two misses the result is the enum's zero value, not the value set
                    // above.
                    if (!this._servicesSeverity.TryGetValue(serviceName, out severity))
                    {
                        this._servicesSeverity.TryGetValue(c_defaultSeverity, out severity);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetSeverity");
            }

            return severity;
        }

        /// <summary>
        /// Used by the snapshot method, which reports only non-running services, so the status is
        /// fixed to Stopped to force the map lookup.
        /// </summary>
        private ESeverityType GetSeverity(string serviceName)
        {
            ESeverityType severity = ESeverityType.Good;
            try
            {
                severity = GetSeverity(serviceName, ServiceControllerStatus.Stopped);
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetSeverity");
            }

            return severity;
        }

        /// <summary>
        /// Decides whether one watched service goes into this pass's post. For example, untracked B
        /// found Stopped gives true. After a successful post, B Stopped again gives false. B later
        /// Running gives true, so the recovery is sent with Good severity. Errors are logged and
        /// treated as no change.
        /// </summary>
        private bool CheckIfNeedUpdateService(ServiceController service)
        {
            bool bRes = false;

            try
            {
                ServiceStatusExpanded stat;
                // First check that the service status was changed
                if (this._servicesStatus.TryGetValue(service.ServiceName, out stat))
                {
                    if (this._servicesWhiteList.ContainsKey(service.ServiceName))
                    {
                        // Sends again when the state changed, or when an earlier send was never
                        // recorded as reported.
                        if ((stat.ServiceStatus != service.Status) || !stat.IsReported)
                        {
                            bRes = true;
                        }
                    }
                    else
                    {
                        // A tracked name that is no longer on the whitelist is dropped here
                        // instead of being reported.
                        if (!this._servicesStatus.TryRemove(service.ServiceName, out _))
                            log.Warn("service '{0}' not removed from dictionary", service.ServiceName);
                    }
                }
                else if (this._servicesWhiteList.ContainsKey(service.ServiceName) && (service.Status != ServiceControllerStatus.Running))
                {
                    bRes = true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in CheckIfNeedUpdateService");
            }

            return bRes;
        }

        /// <summary>
        /// Called only after PostServicesAlarm returns without throwing, so recorded states always
        /// match what the manager was sent.
        /// </summary>
        private void UpdateServicesMemory(List<ServiceItem> services)
        {
            foreach (ServiceItem service in services)
            {
                UpdateServicesDic(service);
            }
        }

        /// <summary>
        /// Follows the same branches as CheckIfNeedUpdateService, so an item that was judged to
        /// need sending is now recorded as reported, and the next pass compares against it.
        /// </summary>
        private void UpdateServicesDic(ServiceItem service)
        {
            ServiceStatusExpanded stat;
            // First check that the service status was changed
            if (this._servicesStatus.TryGetValue(service.ServiceName, out stat))
            {
                if (!this._servicesWhiteList.ContainsKey(service.ServiceName))
                {
                    if (!this._servicesStatus.TryRemove(service.ServiceName, out _))
                    {
                        log.Warn("service '{0}' not removed from dictionary", service.ServiceName);
                        // Skips to the next item, and nothing else is recorded for this name.
                        return;
                    }
                }
                else if ((stat.ServiceStatus != service.Status) || !stat.IsReported)
                {
                    // The status and IsReported are written only after a successful post. A
                    // service that returns to Running keeps its entry, with Running as its state.
                    stat.IsReported = true;
                    stat.ServiceStatus = service.Status;
                }
            }
            else if (this._servicesWhiteList.ContainsKey(service.ServiceName) && (service.Status != ServiceControllerStatus.Running))
            {
                // A Running service is never added as a new entry, so tracking starts only when a
                // watched service is first seen not running.
                ServiceStatusExpanded newStatus = new ServiceStatusExpanded();
                newStatus.IsReported = false;
                newStatus.ServiceStatus = service.Status;
                // TryAdd fails only if the name was added in the meantime. In that case newStatus
                // is not stored, and the stored entry is left as it was.
                if (!this._servicesStatus.TryAdd(service.ServiceName, newStatus))
                {
                    log.Warn("failed adding service '{0}' to dictionary", service.ServiceName);
                }
                // Set after TryAdd. The object is shared with the dictionary, so the stored entry
                // also becomes reported.
                newStatus.IsReported = true;
            }
        }


        /// <summary>
        /// http://stackoverflow.com/questions/3555693/net-timer-vs-thread-approach/3556260#3556260
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so Start can begin while an earlier pass
            // is still awaiting its post.
            try
            {
                // Start is not awaited. Failures are only logged by the continuation, and
                // overlapping ticks are guarded inside Start.
                Start().ContinueWith(t =>
                {
                    // t.Exception is an AggregateException that wraps whatever escaped Start.
                    log.Error(t.Exception, "Run ended with errors");
                },
                TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in _timer_Elapsed");
            }
        }

        #endregion


        #region Private Members

        /// <summary>
        /// One static logger is shared by all instances and named after this class.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        #endregion
    }

    /// <summary>
    /// A tracked service state. IsReported marks whether the manager has acknowledged it.
    /// </summary>
    public class ServiceStatusExpanded
    {
        /// <summary>
        /// The last status recorded for the service, written when the entry is created and after
        /// each successful post that changed it.
        /// </summary>
        public ServiceControllerStatus ServiceStatus { get; set; }

        /// <summary>
        /// Set to true once the status above has been included in a post that succeeded.
        /// </summary>
        public bool IsReported { get; set; }
    }
}
