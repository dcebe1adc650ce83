// Stand-in for System.ServiceProcess.ServiceController (Windows service control manager): services,
// their status, start type and dependencies live in <state>/services.json.

using System;
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;
        private ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Invalid value '' for parameter 'name'.", nameof(name));
            }
            _name = name;
        }

        public string ServiceName
        {
            get { return Find(ReadAll())?.ServiceName ?? _name; }
        }

        public string DisplayName
        {
            get
            {
                ServiceRecord service = Get();
                return service.DisplayName ?? service.ServiceName;
            }
        }

        public ServiceStartMode StartType
        {
            get { return Get().StartType; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                {
                    _status = Get().Status;
                }
                return _status.Value;
            }
        }

        public ServiceController[] DependentServices
        {
            get
            {
                List<ServiceRecord> all = ReadAll();
                string name = Get(all).ServiceName;
                return all.Where(s => s.DependsOn != null && s.DependsOn.Contains(name, StringComparer.OrdinalIgnoreCase))
                    .Select(s => new ServiceController(s.ServiceName))
                    .ToArray();
            }
        }

        public static ServiceController[] GetServices()
        {
            return ReadAll().Select(s => new ServiceController(s.ServiceName)).ToArray();
        }

        public void Refresh()
        {
            _status = null;
        }

        public void Start()
        {
            lock (HostState.Lock)
            {
                List<ServiceRecord> all = ReadAll();
                ServiceRecord service = Get(all);
                if (service.Status != ServiceControllerStatus.Stopped || service.StartType == ServiceStartMode.Disabled)
                {
                    throw new InvalidOperationException($"Cannot start service {service.ServiceName} on computer '.'.");
                }
                service.Status = ServiceControllerStatus.Running;
                HostState.WriteJson(FilePath, all);
            }
        }

        public void Stop()
        {
            lock (HostState.Lock)
            {
                List<ServiceRecord> all = ReadAll();
                ServiceRecord service = Get(all);
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException($"Cannot stop {service.ServiceName} service on computer '.'.");
                }
                StopWithDependents(all, service);
                HostState.WriteJson(FilePath, all);
            }
        }

        public void Dispose()
        {
        }

        private static string FilePath
        {
            get { return HostState.PathOf("services.json"); }
        }

        private static List<ServiceRecord> ReadAll()
        {
            return HostState.ReadJson<List<ServiceRecord>>(FilePath);
        }

        private static void StopWithDependents(List<ServiceRecord> all, ServiceRecord service)
        {
            service.Status = ServiceControllerStatus.Stopped;
            foreach (ServiceRecord dependent in all.Where(s => s.Status != ServiceControllerStatus.Stopped
                && s.DependsOn != null && s.DependsOn.Contains(service.ServiceName, StringComparer.OrdinalIgnoreCase)))
            {
                StopWithDependents(all, dependent);
            }
        }

        private ServiceRecord Find(List<ServiceRecord> all)
        {
            return all.FirstOrDefault(s => string.Equals(s.ServiceName, _name, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(s => string.Equals(s.DisplayName, _name, StringComparison.OrdinalIgnoreCase));
        }

        private ServiceRecord Get(List<ServiceRecord> all = null)
        {
            ServiceRecord service = Find(all ?? ReadAll());
            if (service == null)
            {
                throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
            }
            return service;
        }
    }

    internal sealed class ServiceRecord
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Stopped;

        public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

        public string[] DependsOn { get; set; }
    }
}
