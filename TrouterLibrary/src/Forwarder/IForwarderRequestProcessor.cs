/*
 * Contract for processing a forwarded OWIN request asynchronously and for handling an unexpected
 * response for a given path.
 */
using System.Threading.Tasks;

using Common.DataStructures;

namespace TrouterLibrary.Forwarder
{
    public interface IForwarderRequestProcessor
    {
        Task<bool> Process(Microsoft.Owin.IOwinContext context);

        bool ProcessUnexpectedResponse(string path, TrouterResponse response);
    }
}
