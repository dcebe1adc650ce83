/*
 * Provides an ITransport with no network behaviour: polls and posts complete at once, Send only
 * raises OnDataSent, and Received hands data straight to OnDataReceived. Connect and Disconnect
 * just raise their callbacks. The tuning properties are stored, but nothing here reads them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using TrouterLibrary.Interfaces;
using Common.Tracking;

namespace SocketIO.Transports
{
	public class NullTransport : ITransport
	{
		public string Name { get; set; }
		public bool MemoryScrub { get; set; }
		public bool BufferPooling { get; set; }
		public int BufferSize { get; set; }
		public TimeSpan LongPollDuration { get; set; }
		public TimeSpan TransmitTimeout { get; set; }
		public TimeSpan KeepAliveInterval { get; set; }
		private static readonly Task                _doneTask = Task.FromResult(0);

		public NullTransport()
		{
			Name = "NullTransport";
		}

		public NullTransport(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Virtual so a subclass can report another transport type; here it is Unknown.
		/// </summary>
		public virtual TransportType Type { get { return TransportType.Unknown; } }

		public TransportCloseReason CloseReason { get { return TransportCloseReason.Unknown; } }

		public void Connect()
		{
			if (OnConnected != null)
			{
				OnConnected(this);
			}
		}

		public void Disconnect()
		{
			OnDisconnected?.Invoke(this);
		}

		public Task Poll(IOwinContext context)
		{
			return _doneTask;
		}

		public Task Post(IOwinContext context)
		{
			return _doneTask;
		}

		/// <summary>
		/// Every payload is reported as sent immediately, without being stored or transmitted.
		/// </summary>
		public Task Send(ArraySegment<byte> data, RequestDetails details = null)
		{
			OnDataSent?.Invoke(this, data);
			return _doneTask;
		}

		public void Received(ArraySegment<byte> data, TimingDetails timing = null)
		{
			OnDataReceived?.Invoke(this, data, timing);
		}

		public Action<ITransport, ArraySegment<byte>, TimingDetails> OnDataReceived { get; set; }
		public Action<ITransport, ArraySegment<byte>> OnDataSent { get; set; }
		public Action<ITransport> OnConnected { get; set; }
		public Action<ITransport> OnDisconnected { get; set; }
		public Action<ITransport> OnConnectTimedOut { get; set; }
	}
}
