/*
 * Shared publisher for the handlers. Each Publish method wraps its payload in event args, raises
 * the matching event synchronously on the calling thread and reports whether the subscribers
 * accepted it. A subscriber rejects a payload by setting Canceled to true. The method then logs an
 * error and returns false, as it also does when nothing is subscribed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NLog;
using PublicOvocConnectorService.Model.Rest;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    internal class BaseHandler
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Subclasses publish through the methods below, and all three events follow the same
        /// accept-or-cancel rule.
        /// </summary>
        public event EventHandler<PacketEventArgs> EventRead;
        public event EventHandler<ConfigEventArgs> EventConfig;
        public event EventHandler<AlarmEventArgs> EventAlarm;

        public bool PublishPacketEvent(HandlerEventType type, byte[] packet)
        {
            if (EventRead != null)
            {
                PacketEventArgs args = new PacketEventArgs(type, packet);

                // With several subscribers each may overwrite Canceled, so the value left by the
                // last one decides the result.
                EventRead(this, args);

                if (args.Canceled == false) 
                {
                    return true;
                }
                else
                {
                    _log.Error(string.Format("BaseHandler: Can not publish packet event {0}", type));
                    return false;
                }
            }

            _log.Error(string.Format("BaseHandler: There are no subscriptions to publish the packet event  {0}", type));
            return false;
        }

        public bool PublishConfigEvent(ConfigEventType type, Dictionary<string, string> settings)
        {
            if (EventConfig != null)
            {
                ConfigEventArgs args = new ConfigEventArgs(type, settings);

                EventConfig(this, args);

                if (args.Canceled == false)
                {
                    return true;
                }
                else
                {
                    _log.Error(string.Format("BaseHandler: Can not publish config event {0}", type));
                    return false;
                }
            }

            _log.Error(string.Format("BaseHandler: There are no subscriptions to publish the config event  {0}", type));
            return false;
        }

        /// <summary>
        /// TunDeviceHandler and WebSocketHandler call this after most reads and writes, so a
        /// subscriber such as AlarmHandler receives many repeats of the same severity.
        /// </summary>
        public bool PublishAlarmEvent(AlarmEventType type, ESeverityType eSeverity, string txt)
        {
            if (EventAlarm != null)
            {
                AlarmEventArgs args = new AlarmEventArgs(type, eSeverity, txt);

                EventAlarm(this, args);

                if (args.Canceled == false)
                {
                    return true;
                }
                else
                {
                    _log.Error(string.Format("BaseHandler: Can not publish alarm event {0}", type));
                    return false;
                }
            }

            _log.Error(string.Format("BaseHandler: There are no subscriptions to publish the alarm event  {0}", type));
            return false;
        }
    }
}
