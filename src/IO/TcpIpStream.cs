/*
 * Adapts a TcpClient to the Stream API. Open keeps making connection attempts to the configured
 * end point until one succeeds or the token is cancelled. Read and Write forward to the client's
 * network stream and rethrow any failure as CommunicationException, and the remaining members
 * forward to that stream or to the client's timeouts. A lock guards the client while it is created
 * or disposed. Two stopwatch-fed methods keep smoothed timing averages.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;

namespace ObbeNia.IO
{
	internal class TcpIpStream : Stream
	{
		/// <summary>
		/// A shift of 6 makes the averages below weigh each new sample by 1/64.
		/// </summary>
		private static readonly int FILTER_SHIFT = 6;

		private TcpClient _tcpClient;
		private readonly Stopwatch _receiveWatch = new Stopwatch();
		private readonly Stopwatch _receiveSendWatch = new Stopwatch();

		private TransportConfigTcp _transportConfig;
		/// <summary>
		/// Held scaled up by 64, so the average in milliseconds is this value shifted right by
		/// FILTER_SHIFT.
		/// </summary>
		private long _averageReceive;
		private int _averageReceiveCnt;
		private long _averageReceiveSend;
		private int _averageReceiveSendCnt;

		private readonly object _tcpClientLock = new object();

		#region Constructor(s)
		public TcpIpStream(TransportConfigTcp transportConfig)
		{
			_transportConfig = transportConfig;
		}
		#endregion

		#region Public methods
		public void Open(CancellationToken token)
		{
			// Each pass builds a fresh TcpClient; a pass that fails or times out closes it, waits
			// 500 ms and tries again, so without cancellation Open blocks until a connect
			// succeeds.
			do
			{
				try
				{
					lock (_tcpClientLock)
					{
						_tcpClient = new TcpClient();

						_tcpClient.ReceiveTimeout = _transportConfig.ReceiveTimeout;
						_tcpClient.SendTimeout = _transportConfig.SendTimeout;
						_tcpClient.NoDelay = true;
						// The callback ends the connect only when the socket reports connected and
						// swallows any error, so a failed attempt cannot throw on the callback
						// thread.
						var ar = _tcpClient.BeginConnect(_transportConfig.EndPoint.Address, _transportConfig.EndPoint.Port, a =>
						{
							try
							{
								if (_tcpClient.Client != null && _tcpClient.Client.Connected)
									_tcpClient.EndConnect(a);
							}
							catch (Exception)
							{ }

						}, null);

						// Six waits of five seconds allow up to 30 seconds per attempt;
						// cancellation is checked between waits, not during one.
						var retries = 6;
						var connected = false;
						while (!token.IsCancellationRequested && retries-- > 0)
						{
							// The handle is signalled when the attempt completes, whether it
							// connected or failed, so the socket state is checked again below.
							if (ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
							{
								connected = true;
								break;
							}
						}

						// Closing here keeps a half-open or failed attempt from lingering into the
						// next loop pass.
						if (!connected || !_tcpClient.Connected)
							_tcpClient.Close();

						if (_tcpClient.Client != null && _tcpClient.Client.Connected)
							break;
					}
				}
				catch (Exception)
				{
				}

				Thread.Sleep(500);
			}
			while (!token.IsCancellationRequested);

			if (_tcpClient.Client == null || !_tcpClient.Connected)
				throw new CommunicationException();
		}

		#endregion

		#region Overrides
		protected override void Dispose(bool disposing)
		{
			lock (_tcpClientLock)
			{
				_tcpClient?.Dispose();
				_tcpClient = null;
			}
			base.Dispose(disposing);
		}

		public override void Flush()
		{
			_tcpClient?.GetStream().Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return (_tcpClient != null ? _tcpClient.GetStream().Seek(offset, origin) : 0);
		}

		public override void SetLength(long value)
		{
			_tcpClient?.GetStream().SetLength(value);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			try
			{
				return _tcpClient.GetStream().Read(buffer, offset, count);
			}
			catch (Exception ex)
			{
				throw new CommunicationException(ex.Message);
			}
		}

		private void AverageReceive()
		{
			if (_receiveWatch.IsRunning)
			{
				_receiveWatch.Stop();

				// Seeding with the first sample times 64 avoids a slow climb from zero; a 0 ms
				// sample leaves the total at 0, so the next sample seeds again.
				if (_averageReceive == 0)
					_averageReceive = _receiveWatch.ElapsedMilliseconds << FILTER_SHIFT;

				// Example: a first 10 ms sample seeds 640, then 640 - 10 + 10 stays 640; a next
				// sample of 74 ms gives 640 - 10 + 74 = 704, an average of 11 ms.
				_averageReceive = (_averageReceive - (_averageReceive >> FILTER_SHIFT) + _receiveWatch.ElapsedMilliseconds);
				_averageReceiveCnt++;
				// The counter wraps from 10 back to 0 and has no effect on the average.
				if (_averageReceiveCnt == 10)
					_averageReceiveCnt = 0;
			}
		}

		private void AverageReceiveSend()
		{
			if (_receiveSendWatch.IsRunning)
			{
				_receiveSendWatch.Stop();

				if (_averageReceiveSend == 0)
					_averageReceiveSend = _receiveSendWatch.ElapsedMilliseconds << FILTER_SHIFT;

				_averageReceiveSend = (_averageReceiveSend - (_averageReceiveSend >> FILTER_SHIFT) + _receiveSendWatch.ElapsedMilliseconds);

				_averageReceiveSendCnt++;
				if (_averageReceiveSendCnt == 10)
					_averageReceiveSendCnt = 0;
			}
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			try
			{
				// With no client a write is skipped silently, whereas Read with no client ends in
				// CommunicationException.
				_tcpClient?.GetStream().Write(buffer, offset, count);
			}
			catch (Exception ex)
			{
				throw new CommunicationException(ex.Message);
			}
		}

		public override bool CanRead => _tcpClient.GetStream().CanRead;
		public override bool CanSeek => _tcpClient.GetStream().CanSeek;
		public override bool CanWrite => _tcpClient.GetStream().CanWrite;
		/// <summary>
		/// Reports the bytes received and waiting to be read rather than a total stream length.
		/// </summary>
		public override long Length => _tcpClient.Available;
		/// <summary>
		/// The timeouts are the TcpClient's receive and send timeouts, in milliseconds.
		/// </summary>
		public override bool CanTimeout => true;
		public override int ReadTimeout
		{
			get => _tcpClient.ReceiveTimeout;
			set => _tcpClient.ReceiveTimeout = value;
		}
		public override int WriteTimeout
		{
			get => _tcpClient.SendTimeout;
			set => _tcpClient.SendTimeout = value;
		}
		public override long Position
		{
			get => _tcpClient.GetStream().Position;
			set => _tcpClient.GetStream().Position = value;
		}
		#endregion
	}
}
