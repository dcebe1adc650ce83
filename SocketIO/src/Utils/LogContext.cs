/*
 * Builds a one-line log prefix from connection and request fields, three values read live from an
 * attached socket and one free-form formatted value. Setting the socket also stores a masked copy
 * of its secret id. ToString assembles all fields in a thread-local StringBuilder.
 */
using System.Text;
using SocketIO.Sockets;

using Common.Pooling;

namespace SocketIO.Utils
{
	/// <summary>
	/// Context for logging. At a minimum, the logging context should 
	/// include the connection and version. It can also include context 
	/// about the connected client, the socket properties and a
	/// general-purpose fourth parameter for other miscellaneous diagnostic details.
	/// </summary>
	public class LogContext 
	{
		private ISocketProperties		_socket;
		private string                  _obfuscatedSocketId;
		#region	Log Instance Ctx
		public string ModuleContext { get; set; }
		public string ConnectionId { get; set; }
		public string ConnectedClientId { get; set; }
		public string Version { get; set; }
		public string RequestId { get; set; }
		public string EventType { get; set; }
		/// <summary>
		/// Read from the socket on every call, so the text reflects its current state; empty when
		/// no socket is set.
		/// </summary>
		public string Arg1 
		{ 
			get
			{
				var sp = _socket;
				return (sp == null) ? "" : $"transporttype={sp.TransportType};socketid={_obfuscatedSocketId}";
			} 
		}
		public string Arg2 
		{ 
			get
			{
				var sp = _socket;
				return (sp == null) ? "" : $"state={sp.State}";
			} 
		}
		public string Arg3 
		{ 
			get
			{
				var sp = _socket;
				return (sp == null) ? "" : $"disconnectreason={sp.DisconnectReason}";
			} 
		}
		/// <summary>
		/// Stored by AddInfo and formatted only when Arg4 is read, so the arguments are rendered at
		/// log time.
		/// </summary>
		private string _formatArg4;
		private object[] _paramsArg4;
		public string Arg4 
		{ 
			get
			{
				var format = _formatArg4;
				// With no arguments the format is returned as-is, so braces need no escaping;
				// "k=[{0}]" with the argument 5 gives "k=[5]".
				return string.IsNullOrWhiteSpace(format) ? "" : (_paramsArg4 != null && _paramsArg4.Length > 0) ? string.Format(format, _paramsArg4) : format;
			} 
		}
		#endregion

		protected static ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);

		protected LogContext()
		{

		}

		public LogContext(ISocketProperties socket)
		{
			Socket = socket;
		}

		public ISocketProperties Socket
		{
			set
			{
				_socket = value;
				// A null socket or secret id leaves any earlier masked id in place.
				if (_socket?.SecretId != null)
				{
					_obfuscatedSocketId = TelemetryUtils.ScrubSocketSecretId(_socket.SecretId);
				}
			}
		}

		public string SetEventType(string eventType)
		{
			EventType = eventType;

			return ToString();
		}

		public void AddInfo(string format, params object[] args)
		{
			_formatArg4 = format;
			_paramsArg4 = args;
		}

		public override string ToString()
		{
			// Takes this thread's builder from the shared pool; the returned string is a new copy,
			// so it does not depend on the builder.
			StringBuilder sb = _tlsb.Get(512);
			sb.Append(EventType).Append('{');
			sb.Append("conn:").Append(ConnectionId);
			sb.Append(", cc:").Append(ConnectedClientId);
			sb.Append(", req:").Append(RequestId);
			sb.Append(", v:").Append(Version);
			sb.Append(", arg1:").Append(Arg1); // transporttype={Type};socketid={id}
			sb.Append(", arg2:").Append(Arg2); // state={State}
			sb.Append(", arg3:").Append(Arg3); // disconnectreason={DisconnectReason}
			sb.Append(", arg4:").Append(Arg4); // more info e.g. key=[value], pairs
			sb.Append('}');

			return sb.ToString();
		}
	}
}
