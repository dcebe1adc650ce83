/*
 * Adds a delivery id to the socket log context and formats every field into one text line.
 * ToString writes the event type, then a brace-enclosed list of ids, version and four args. The
 * request id appears only when it is not blank, followed by a forwarder instance id when that id
 * parses as an integer whose instance part is nonzero.
 */
namespace TrouterLibrary.Trouter.Logging
{
    using Common.Model;
    using TrouterLibrary.Trouter.Model;
    using SocketIO.Sockets;
    using SocketIO.Utils;

    /// <summary>
    /// Tracer log context for tracing Trouter library
    /// </summary>
    public class LogContext : SocketIO.Utils.LogContext
    {
        /// <summary>
        /// Copies only the connection and connected-client ids; other fields keep their values, and
        /// a null argument throws on the first property read.
        /// </summary>
        public void SetSocketExtension(SocketExtension value)
        {
            ConnectionId = value.ConnectionId;
            ConnectedClientId = value.ConnectedClientID;
        }

        /// <summary>
        /// Gets or sets the delivery id of the request.
        /// </summary>
        public string DeliveryId { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public LogContext()
        {
        }

        public LogContext(ISocketProperties socket, string ver)
            : base(socket)
        {
            Version = ver;
        }

        public override string ToString()
        {
            var sb = _tlsb.Get(512);

            sb.Append(EventType)
                .Append(" {conn:").Append(ConnectionId)
                .Append(", deliveryId:").Append(DeliveryId)
                .Append(", cc:").Append(ConnectedClientId);
            if (!string.IsNullOrWhiteSpace(RequestId))
            {
                sb.Append(", req:").Append(RequestId);
                // A request id that does not parse as an integer is still logged but adds no
                // forwarder instance.
                if (int.TryParse(RequestId, out var rId))
                {
                    var forwarderRequestId = new ForwarderRequestId(rId);
                    if (forwarderRequestId.ForwarderInstanceId != 0)
                    {
                        sb.Append(", forwarder_inst:").Append(forwarderRequestId.ForwarderInstanceId);
                    }
                }
            }

            sb.Append(", v:").Append(Version)
                .Append(", arg1:").Append(Arg1)
                .Append(", arg2:").Append(Arg2)
                .Append(", arg3:").Append(Arg3)
                .Append(", arg4:").Append(Arg4)
                .Append('}');

            return sb.ToString();
        }
    }
}
