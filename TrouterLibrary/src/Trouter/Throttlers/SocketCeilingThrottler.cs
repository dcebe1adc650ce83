/*
 * Limits new connections by the total of active sockets across the registered services.
 * SetServices may be called only once; until it is, the count is 0 and every connection is
 * allowed. The total is recomputed on every check by summing each service's active sockets.
 */
using System;
using System.Runtime.CompilerServices;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Services;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class SocketCeilingThrottler : ISocketCeilingThrottler
    {
        private IService[] _services;
        private readonly ITrouterConfiguration _config;

        public SocketCeilingThrottler(ITrouterConfiguration config)
        {
            _config = config;
        }

        public void SetServices(IService[] services)
        {
            if (_services != null)
            {
                throw new InvalidOperationException("Services can only be set once");
            }

            _services = services;
        }

        private int ActiveSockets
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                int count = 0;

                if (_services != null)
                {
                    foreach (var service in _services)
                    {
                        count += service.ActiveSockets.Count;
                    }
                }

                return count;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsAllowNewConnection(bool applyRecoveryResourceMargin)
        {
            // E.g. a ceiling of 1000 with factor 0.8 gives 800, so a new connection is allowed
            // while fewer than 800 sockets are active; a ceiling of 0 or less disables the limit.
            var activeSocketCeiling = applyRecoveryResourceMargin? _config.ActiveSocketCeiling * _config.ResourceRecoveryMarginFactor : _config.ActiveSocketCeiling;
            return activeSocketCeiling <= 0 || ActiveSockets < activeSocketCeiling;
        }
    }
}
