/*
 * Turns the event viewer part of the alarms config into three handlers: one for the event level,
 * one for the registered event log names and one for suppressed source and event id pairs. The
 * constructor creates all three empty, Init fills them from the raw config values, and Clean
 * empties them again. Callers read the handlers through the properties.
 */
using AlarmsAgent.Common.Config;
using System.Collections.Generic;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    public class EventViewerConfigHandler
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private LevelsHandler _levelsHandler;
        private GenericCollectionHandler<EventLogSupressItem> _supressEventIdHandler;
        private GenericCollectionHandler<string> _registeredEventLogHandler;

        public LevelsHandler LevelsHandler
        {
            get { return this._levelsHandler; }
        }
        public GenericCollectionHandler<EventLogSupressItem> SupressEventIdHandler
        {
            get { return this._supressEventIdHandler; }
        }

        public GenericCollectionHandler<string> RegisteredEventLogHandler
        {
            get { return this._registeredEventLogHandler; }
        }

        public EventViewerConfigHandler()
        {
            this._levelsHandler = new LevelsHandler();
            this._supressEventIdHandler = new GenericCollectionHandler<EventLogSupressItem>();
            this._registeredEventLogHandler = new GenericCollectionHandler<string>();
        }

        public void Init(string eventLevel, string[] eventTypesList, alarmsEventViewerEventLogSupressItem[] ignoreList)
        {
            // The level and the registered names receive the config values unchanged; only the
            // suppress list is converted first.
            this._levelsHandler.Init(eventLevel);
            this._registeredEventLogHandler.Init(eventTypesList);
            InitSupressList(ignoreList);
        }

        public void Clean()
        {
            if (this._levelsHandler != null)
            {
                this._levelsHandler.Clean();
            }
            if (this._registeredEventLogHandler != null)
            {
                this._registeredEventLogHandler.Clean();
            }
            if (this._supressEventIdHandler != null)
            {
                this._supressEventIdHandler.Clean();
            }
        }

        /// <summary>
        /// Converts the config entries into EventLogSupressItem objects and drops entries with a
        /// null or empty source. The suppress handler's Init is called only when at least one entry
        /// survives, so a null or fully filtered list leaves it as it was. For example, entries
        /// (source "A", id 10) and (source "", id 20) give a single item, A/10.
        /// </summary>
        private void InitSupressList(alarmsEventViewerEventLogSupressItem[] list)
        {
            List<EventLogSupressItem> listRet = new List<EventLogSupressItem>();
            if (list != null)
            {
                foreach (var item in list)
                {
                    if (!string.IsNullOrEmpty(item.source))
                    {
                        var evetLogSupressItem = new EventLogSupressItem { EventId = item.eventId, Source = item.source };
                        listRet.Add(evetLogSupressItem);
                    }
                }
                if (listRet.Count > 0)
                {
                    this._supressEventIdHandler.Init(listRet);
                }
            }
        }
    }
}
