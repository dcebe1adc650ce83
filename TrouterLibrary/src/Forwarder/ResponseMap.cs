/*
 * Concurrent map from an integer key to the channel that receives responses for it.
 */
using System.Threading.Channels;
using Common.DataStructures;

namespace TrouterLibrary.Forwarder
{
    public class ResponseMap : System.Collections.Concurrent.ConcurrentDictionary<int, Channel<TrouterResponseContext>>
    {
    }
}
