/*
 * Accepts one WebSocket to sweep per call.
 */
using System.Net.WebSockets;

namespace Common.Owin
{
    public interface IWebSocketSweeper
    {
        void Sweep(WebSocket ws);
    }
}
