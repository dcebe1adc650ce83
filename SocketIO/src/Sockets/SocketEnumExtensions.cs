namespace SocketIO.Sockets
{
    using System.Globalization;

    // ToInvariantString of the socket enums, as the StrongId generator makes it: the member name
    // for a named value (the first name of a value that has two), else the number.
    public static class SocketStateExtensions
    {
        public static string ToInvariantString(this SocketState value) => value switch
        {
            SocketState.Initialized => nameof(SocketState.Initialized),
            SocketState.Connected => nameof(SocketState.Connected),
            SocketState.Disconnecting => nameof(SocketState.Disconnecting),
            SocketState.Disconnected => nameof(SocketState.Disconnected),
            SocketState.Terminated => nameof(SocketState.Terminated),
            SocketState.Error => nameof(SocketState.Error),
            _ => ((int)value).ToString(CultureInfo.InvariantCulture),
        };
    }

    public static class SocketDisconnectReasonExtensions
    {
        public static string ToInvariantString(this SocketDisconnectReason value) => value switch
        {
            SocketDisconnectReason.None => nameof(SocketDisconnectReason.None),
            SocketDisconnectReason.ServerInitiated => nameof(SocketDisconnectReason.ServerInitiated),
            SocketDisconnectReason.ClientInitiated => nameof(SocketDisconnectReason.ClientInitiated),
            SocketDisconnectReason.ConnectTimeout => nameof(SocketDisconnectReason.ConnectTimeout),
            SocketDisconnectReason.InactivityTimeout => nameof(SocketDisconnectReason.InactivityTimeout),
            SocketDisconnectReason.TransportLost => nameof(SocketDisconnectReason.TransportLost),
            SocketDisconnectReason.TransportReset => nameof(SocketDisconnectReason.TransportReset),
            SocketDisconnectReason.TransportClosedRemotely => nameof(SocketDisconnectReason.TransportClosedRemotely),
            SocketDisconnectReason.TransportErrorSending => nameof(SocketDisconnectReason.TransportErrorSending),
            SocketDisconnectReason.TransportErrorReceiving => nameof(SocketDisconnectReason.TransportErrorReceiving),
            SocketDisconnectReason.TransportExceededMessageSizeLimit => nameof(SocketDisconnectReason.TransportExceededMessageSizeLimit),
            SocketDisconnectReason.Unspecified => nameof(SocketDisconnectReason.Unspecified),
            SocketDisconnectReason.BadConnection => nameof(SocketDisconnectReason.BadConnection),
            SocketDisconnectReason.Duplicate => nameof(SocketDisconnectReason.Duplicate),
            _ => ((int)value).ToString(CultureInfo.InvariantCulture),
        };
    }
}
