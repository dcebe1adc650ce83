namespace Common.HealthProbe
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TrouterLibrary.Interfaces;
    using Config;
    using Microsoft.Extensions.Options;

    /// <summary>
    /// Provides methods for Busy Instance configuration and validation.
    /// </summary>
    public sealed class BusyInstanceChecker : IBusyInstanceChecker, IDisposable
    {
        private const char ItemSeparator = ',';
        private const char RangeSeparator = '-';
        private const int AllowedItemCountInstance = 1;
        private const int AllowedItemCountRange = 2;

        private bool _disposed;
        private string _busyInstancesStr;
        private ISet<int> _busyInstancesSet;
        private readonly IEnvironmentInfo _environmentInfo;
        private readonly IDisposable _monitorOnChangeSubscription;

        public BusyInstanceChecker(IOptionsMonitor<ICommonConfiguration> commonConfigurationMonitor, IEnvironmentInfo environmentInfo)
        {
            // Set configuration
            _busyInstancesStr = commonConfigurationMonitor.CurrentValue.BusyInstances ?? string.Empty;
            // Parsed once here and then only when the string changes. A null string at startup
            // is treated as empty.
            _busyInstancesSet = ParseBusyInstances(_busyInstancesStr);

            _environmentInfo = environmentInfo;

            // Subscribed to configuration change
            _monitorOnChangeSubscription = commonConfigurationMonitor.OnChange(OnCommonConfigChange);
        }

        public bool IsBusyInstance()
        {
            // Reads the current set reference, which the change callback swaps as a whole rather
            // than mutating, so a reader sees either the old set or the new one.
            return _busyInstancesSet.Contains(_environmentInfo.InstanceNumber);
        }

        /// <summary>
        /// Callback when configuration file changed.
        /// </summary>
        private void OnCommonConfigChange(ICommonConfiguration commonConfiguration, string name)
        {
            string newBusyInstanceStr = commonConfiguration.BusyInstances;

            // Here we only parse it when configuration changed
            if (_busyInstancesStr == newBusyInstanceStr)
            {
                return;
            }

            // An empty or null value clears the list, so no instance is busy.
            if (string.IsNullOrEmpty(newBusyInstanceStr))
            {
                _busyInstancesSet = new HashSet<int>();
                _busyInstancesStr = string.Empty;
            }
            else
            {
                _busyInstancesStr = newBusyInstanceStr;
                _busyInstancesSet = ParseBusyInstances(newBusyInstanceStr);
            }
        }

        /// <summary>
        /// Parse busy instances configuration to instance number set.
        /// Configuration should have this format:
        /// [n, n-m] for multiple lines. For example: 0, 1, 3-20, 6
        /// </summary>
        private static ISet<int> ParseBusyInstances(string busyInstancesString)
        {
            // For example "0, 3-5" gives {0,3,4,5}. Malformed items are dropped without error. A
            // negative lower bound such as "-1" splits into three parts and is dropped.
            return busyInstancesString
                .Split(ItemSeparator)
                .Select(a => a.Trim().Split(RangeSeparator))
                .Select(ParseConfigLine)
                .Where(a => a.Item1)
                .SelectMany(a => Enumerable.Range(a.Item2, a.Item3 - a.Item2 + 1))
                .ToHashSet();
        }

        /// <summary>
        /// Parse a line data.
        /// </summary>
        private static (bool, int, int) ParseConfigLine(string[] bounds)
        {
            var itemCount = bounds.Length;

            if (itemCount != AllowedItemCountInstance && itemCount != AllowedItemCountRange)
            {
                return default((bool, int, int));
            }

            // For a single item, both bounds are the same string, so "7" becomes the range 7-7.
            return TryParseConfigLine(bounds[0], bounds[bounds.Length - 1]);
        }

        /// <summary>
        /// Parse a line data. Where min should not bigger than max.
        /// </summary>
        private static (bool, int, int) TryParseConfigLine(string minStr, string maxStr)
        {
            // A reversed range such as "5-3" is rejected.
            if (!int.TryParse(minStr, out int min) || !int.TryParse(maxStr, out int max) || max < min)
            {
                return default((bool, int, int));
            }

            return (true, min, max);
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _monitorOnChangeSubscription.Dispose();
            _disposed = true;
        }
    }
}
