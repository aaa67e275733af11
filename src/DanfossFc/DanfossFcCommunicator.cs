/*
 * Wraps a serial transport and a shared master object behind the Communicator API. The
 * constructors fix the serial line settings. OpenAsync sets the port, builds the stream from that
 * config, applies the read timeout, opens the stream and hands it to the master. CreateDevice
 * gives every device the same master, so all devices share one link, and Close shuts the master
 * and then the stream.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using ObbeNia.IO;
using Ixnemex.Core.Data;

namespace ObbeNia.DanfossFc
{
	public class DanfossFcCommunicator : Communicator
	{
		#region Constructors
		public DanfossFcCommunicator() : this(DefaultBaudrate) { }

		/// <summary>
		/// Only the baud rate can be chosen here; parity, data bits and stop bits always come from
		/// the defaults below.
		/// </summary>
		public DanfossFcCommunicator(int baudRate) : this(
			new TransportConfigCom(
				baudRateAsInt: baudRate,
				parity: DefaultParity,
				dataBits: DefaultDataBits,
				stopBits: DefaultStopBits))
		{ }
		#endregion
		#region Fields
		private const int DefaultBaudrate = 9600;
		private const Parity DefaultParity = Parity.None;
		private const int DefaultDataBits = 8;
		private const StopBits DefaultStopBits = StopBits.Two;
		private const int DefaultResponseTimeout = 1000;

		private int _responseTimeout = DefaultResponseTimeout;
		
		private readonly DanfossFcMaster _danfossFcMaster;
		private Stream _transportStream;
		
		private readonly ITransportConfig _transportConfig;

		public override int ResponseTimeout
		{
			get { return _responseTimeout; }
			set
			{
				// Negative values are rejected before anything changes. If an open stream supports
				// timeouts, the new value takes effect at once; otherwise it is only stored and
				// applied at the next open.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("Invalid timeout value.");
				}

				if (_transportStream is SerialStream serialStream && serialStream.CanTimeout)
				{
					serialStream.ReadTimeout = value;
				}
				_responseTimeout = value;
			}
		}
		
		public override bool IsOpen => _danfossFcMaster.IsOpen;
		#endregion
		
		public DanfossFcCommunicator(TransportConfigCom transportConfig)
		{
			_transportConfig = transportConfig;
			_danfossFcMaster = new DanfossFcMaster();
		}

		public override Task OpenAsync(string port, CancellationToken token)
		{
			// IsOpen asks the master, so a second open is refused while the master reports itself
			// open.
			if (IsOpen)
			{
				throw new CommunicationException("The communicator is already open.");
			}

			try
			{
				_transportConfig.Port = port;
				_transportStream = TransportFactory.CreatePort(_transportConfig);

				if (_transportStream is SerialStream stream && stream.CanTimeout)
				{
					stream.ReadTimeout = ResponseTimeout;
				}

				// Only a SerialStream is opened explicitly here; any other stream kind from the
				// factory is passed on as created.
				if (_transportStream is SerialStream serialStream)
					serialStream.Open();

				_danfossFcMaster.Open(_transportStream, port);
			}
			catch (Exception ex)
			{
				// Closed and cleared so a failed open leaves no stream half set up and the port
				// free; the error is reported and then rethrown.
				_transportStream?.Close();
				_transportStream = null;
				Error.Instance.Report(ex);
				throw;
			}
			// All work runs synchronously: the token is never consulted and the returned task is
			// already complete.
			return Task.CompletedTask;
		}

		public override Device CreateDevice(int address, ValueInfo[] valueInfos) => 
			new DanfossFcDevice(address, _danfossFcMaster, valueInfos);
		/// <summary>
		/// int.Parse turns "12" into address 12, while text such as "A" throws FormatException.
		/// </summary>
		public Device CreateDevice(string address, ValueInfo[] valueInfos) =>
			CreateDevice(int.Parse(address), valueInfos);
		/// <summary>
		/// The device argument is not used, so closing for one device shuts the master and stream
		/// for every device that shares them.
		/// </summary>
		public override void Close(IDevice device)
		{
			_danfossFcMaster.Close();
			_transportStream?.Close();
		}
		public override void Close() => Close(null);
	}
}
