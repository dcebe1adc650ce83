/*
 * Carries a configuration event type and its string settings to EventConfig subscribers. Setting
 * Canceled, which starts false, makes PublishConfigEvent return false.
 */
using System;
using System.Collections.Generic;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    internal class ConfigEventArgs
    {
        public bool Canceled { get; set; }

        public ConfigEventType Type { get; private set; }

        public Dictionary<string, string> Settings { get; private set; }

        public ConfigEventArgs(ConfigEventType type, Dictionary<string, string> settings)
        {
            Type = type;
            Settings = settings;
            Canceled = false;
        }
    }
}
