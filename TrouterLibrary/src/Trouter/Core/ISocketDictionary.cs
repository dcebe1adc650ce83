/*
 * Contract for registering, finding and unregistering sockets by ID; TryUnregister also takes the
 * socket, and the dictionary exposes a count and the sockets themselves.
 */
using SocketIO.Sockets;
using System.Collections.Generic;

namespace TrouterLibrary.Trouter.Core
{
    public interface ISocketDictionary
    {
        ISocket Register(string id, ISocket socket);
        ISocket Find(string id);
        bool TryUnregister(string id, ISocket socket);
        int Count { get; }
        IEnumerable<ISocket> Sockets { get; }
    }
}
