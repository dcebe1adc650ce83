/*
 * Wraps one fixed value as an options monitor: every name gets the same value, and change
 * listeners are never called.
 */
using Microsoft.Extensions.Options;
using System;

namespace TrouterLibrary
{
    public class OptionsMonitorStatic<T> : IOptionsMonitor<T>
    {
        private readonly T _config;

        public OptionsMonitorStatic(T config)
        {
            _config = config;
        }

        public T CurrentValue => _config;

        public T Get(string name)
        {
            return _config;
        }

        public IDisposable OnChange(Action<T, string> listener)
        {
            // The listener is dropped; the returned handle's Dispose does nothing.
            return new MyDispose();
        }

        private sealed class MyDispose : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
