using PublicOvocConnectorService.Model.Rest;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    /// <summary>
    /// Where a packet event comes from: read from the tun device, or read from the websocket.
    /// </summary>
    internal enum HandlerEventType
    {
        TunRead,
        WebSocketRead
    }

    /// <summary>
    /// LocalIP carries the websocket's response headers (assigned IP and prefix); CloseWebSocket
    /// tells that the websocket closed.
    /// </summary>
    internal enum ConfigEventType
    {
        LocalIP,
        CloseWebSocket
    }

    /// <summary>
    /// The alarm sources; AlarmHandler indexes its state arrays with them, so they run from zero.
    /// </summary>
    internal enum AlarmEventType
    {
        TunDevice,
        WebSocket
    }

    /// <summary>
    /// One alarm change of a source; the subscriber clears Canceled when it takes it.
    /// </summary>
    internal class AlarmEventArgs
    {
        public bool Canceled { get; set; }

        public AlarmEventType Type { get; private set; }

        public ESeverityType Severity { get; private set; }

        public string Txt { get; private set; }

        public AlarmEventArgs(AlarmEventType type, ESeverityType severity, string txt)
        {
            Type = type;
            Severity = severity;
            Txt = txt;
            Canceled = false;
        }
    }
}
