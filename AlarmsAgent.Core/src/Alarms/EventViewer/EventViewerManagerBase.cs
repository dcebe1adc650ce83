/*
 * Base class for event viewer managers. It creates the config handler that subclasses and
 * listeners read, holds the rescan timer, and declares the setup and teardown steps that
 * subclasses implement.
 */
using AlarmsAgent.Core.Alarms.EventViewer;
using NLog;
using RestModel.Model;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Timers;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    public abstract class EventViewerManagerBase : IDisposable
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        protected EventViewerConfigHandler _configHandler;
        protected Timer _timer;

        public EventViewerConfigHandler ConfigHandler { get { return _configHandler; } }
        public EventViewerManagerBase()
        {
            _configHandler = new EventViewerConfigHandler();
        }

        public abstract void Init();

        public abstract void Dispose();

        protected abstract void InitEventLogs();

        protected abstract void InitTimer();        
    }
}
