// Stand-in for websocket-sharp's event arguments: the members the OVOC connector reads.

using System;

namespace WebSocketSharp
{
    /// <summary>
    /// One whole message as received, binary or text.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(byte[] rawData)
        {
            RawData = rawData;
        }

        public byte[] RawData { get; private set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; private set; }

        public Exception Exception { get; private set; }
    }

    public class CloseEventArgs : EventArgs
    {
        internal CloseEventArgs(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; private set; }
    }
}
