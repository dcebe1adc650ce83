namespace TrouterLibrary.Trouter.Core
{
    using global::Common.DataStructures;
    using Microsoft.Extensions.Logging;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using SocketIO.Utils;
    using SocketIO.Sockets;
    using TrouterLibrary.Trouter.Services;

    /// <summary>
    /// SocketDictionary class - stores and tracks the sockets
    /// </summary>
    public class SocketDictionary : ISocketDictionary
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, ISocket> _dictionary;
        private readonly ConflictingSocketDetector _conflictingSocketDetector;

        // The count is kept separately because reading it from the concurrent dictionary is not fast.
        private int _count;

        public SocketDictionary(ILoggerFactory loggerFactory, ConflictingSocketDetector conflictingSocketDetector = null)
        {
            _logger = loggerFactory.CreateLogger("SocketDict");
            _dictionary = new ConcurrentDictionary<string, ISocket>();
            _conflictingSocketDetector = conflictingSocketDetector;
            _count = 0;
        }

        /// <summary>
        /// Adds the socket to the dictionary, replacing any socket registered under the same id.
        /// </summary>
        /// <param name="id">Id used to locate the socket.</param>
        /// <param name="socket">The socket to register.</param>
        /// <returns>The old value if already registered, else null.</returns>
        public ISocket Register(string id, ISocket socket)
        {
            // The callback runs when an entry already exists and may throw to refuse a conflicting
            // socket; it then stops the replace before the count changes.
            var currentSocket = _dictionary.AddOrReplace(id, socket, current =>
            {
                _conflictingSocketDetector?.ThrowIfConflictingSocket(socket, current);
                return true;
            });

            // Replacing keeps the count unchanged; only a fresh insert increments it.
            if (currentSocket != null)
            {
                var log = new LogContext(currentSocket);
                _logger.LogDebug(log.SetEventType("Overriding registration of socket"));
            }
            else
            {
                Interlocked.Increment(ref _count);
                _logger.LogDebug("Registered new socket {id}", id);
            }

            return currentSocket;
        }

        /// <summary>
        /// Looks up the socket registered under the given id.
        /// </summary>
        /// <param name="id">The id of the socket.</param>
        /// <returns>The real socket, else null.</returns>
        public ISocket Find(string id)
        {
            ISocket socket = null;
            if (_dictionary.TryGetValue(id, out socket))
            {
                var log = new LogContext(socket);
                _logger.LogDebug(log.SetEventType("Found socket in dictionary"));
            }
            else
            {
                _logger.LogDebug("Unable to find socket {id} in dictionary", id);
            }

            return socket;
        }

        /// <summary>
        /// Try to unregister a socket, but only if currently registered.
        /// </summary>
        /// <param name="id">Id of the socket to unregister.</param>
        /// <param name="socket">The expected socket instance.</param>
        public bool TryUnregister(string id, ISocket socket)
        {
            // Removal happens only if the id still maps to this exact instance, so a socket that
            // was already replaced cannot remove its successor.
            bool ret = _dictionary.TryRemove(id, socket);
            if (ret)
            {
                Interlocked.Decrement(ref _count);
                var log = new LogContext(socket);
                _logger.LogDebug(log.SetEventType("Unregistered socket"));
            }
            else
            {
                _logger.LogDebug("Failed to unregister socket {id} because it's not in the dictionary", id);
            }

            return ret;
        }

        /// <summary>
        /// Current socket count.<see cref="ISocketDictionary.Count"/>
        /// </summary>
        public int Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                int localCount = _count;
                // Increments and decrements race without a lock, so a briefly negative value is
                // shown as zero.
                return localCount < 0 ? 0 : localCount;
            }
        }

        /// <summary>
        /// Enumerates over the sockets. Not thread safe
        /// </summary>
        public IEnumerable<ISocket> Sockets => _dictionary.Values;
    }
}
