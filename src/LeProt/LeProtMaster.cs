/*
 * Runs request and reply exchanges with addressed devices over one transport stream, covering
 * software id, parameters, data logs, upload tables and file transfers. Each public operation
 * wraps its work in an unstarted task and adds it to a blocking queue. A single long-running
 * consumer, started by Open, starts each queued task and waits for it, so operations run one at a
 * time in the order they were queued. Every exchange goes through SendAndReceive, which takes a
 * lock, discards stale input, sends, reads a frame with retries and normally sends an acknowledge.
 * Baud rate changes are only announced through the SetBaudrate event, and Close cancels the
 * consumer and disposes the stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixnemex.Common.Extensions;
using Ixnemex.Common.Logging;
using Ixnemex.Common.Utilities;
using ObbeNia.IO;
using Ixnemex.Core.Data;
using Microsoft.Extensions.Logging;

namespace ObbeNia.LeProt
{
	/// <summary>
	/// Device master on a single transport; it raises property change notifications for the
	/// transfer flags so a bound view can enable or disable its cancel control.
	/// </summary>
	public class LeProtMaster : Master, INotifyPropertyChanged
	{
		private readonly ILogger _log = ApplicationLogging.CreateLogger($"Log.ObbeNia.LeProt.{nameof(LeProtMaster)}");

		/// <summary>
		/// Null means closed: IsOpen tests this field, Open sets it and Close clears it in its
		/// finally block.
		/// </summary>
		private Stream _transportStream;
		/// <summary>
		/// Optional rates; null means not configured, and the baud rate methods check HasValue
		/// before they use them.
		/// </summary>
		private int? _maximumBaudRate;
		private int? _fallbackBaudRate;

		public int CustomFumoLength { get; set; } = -1;

		private readonly FumoMasterProtocol _fumo;
		/// <summary>
		/// Guards SendAndReceive so that only one request and its reply are on the wire at a time,
		/// including calls that bypass the task queue.
		/// </summary>
		readonly object _requestLock;

		/// <summary>
		/// Polled by the upload and download loops after each part; a true value ends the transfer
		/// with LeProtResult.Cancel.
		/// </summary>
		bool _isCancelling;
		bool _fileUploadInProgress;
		bool _fileDownloadInProgress;

		/// <summary>
		/// The number of registered devices decides whether ChangeToMaximumBaudRate may run; it
		/// runs only when exactly one device is registered.
		/// </summary>
		List<IDevice> _devices = new List<IDevice>();

		/// <summary>
		/// Set after every send and receive attempt and after file exchanges, so it records the
		/// last time the link was used.
		/// </summary>
		DateTime _lastKeepAliveTime;
		/// <summary>
		/// Holds tasks that have been created but not started; StartTaskQueue consumes them in
		/// insertion order.
		/// </summary>
		BlockingCollection<Task> _tasksToSchedule = new BlockingCollection<Task>();
		/// <summary>
		/// Replaced on every Open and cancelled by Close; cancelling it ends the consumer loop and
		/// interrupts its wait on the running task.
		/// </summary>
		CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		string _streamName;
		/// <summary>
		/// Start rate passed to Open; used as the default rate and compared with the fallback rate.
		/// </summary>
		int _baudRate;

		internal DateTime LastKeepAliveTime
		{
			get => _lastKeepAliveTime;
			private set => _lastKeepAliveTime = value;
		}

		internal LeProtMaster()
		{
			_transportStream = null;
			_requestLock = new object();
			_fumo = new FumoMasterProtocol();
		}

		internal void AddDevice(IDevice device)
		{
			_devices.Add(device);
		}

		/// <summary>
		/// A null device clears the whole list. Otherwise every entry with the same Address is
		/// removed, which may be several entries or none. Returns the count that remains. Example:
		/// entries with addresses 1, 2 and 2, and a device with address 2, leave one entry and
		/// return 1.
		/// </summary>
		internal int RemoveDevice(IDevice device)
		{
			if (device == null)
			{
				_devices.Clear();
			}
			else
			{
				// The matches are copied to a list first, because removing items from _devices
				// while a Where over the same list is still being enumerated would throw.
				var matches = _devices.Where(d => d.Address == device.Address).ToList();

				if (matches.Any())
				{
					matches.Iterate(d => _devices.Remove(d));
				}
			}

			return _devices.Count;
		}

		internal int MaximumBaudrate { set => _maximumBaudRate = value; }
		internal int FallbackBaudrate { set => _fallbackBaudRate = value; }
		internal string SerialPortName => _streamName;
		internal bool IsOpen => _transportStream != null;

		public bool LeProtExtendedLengthSuppoort { get; set; }

		/// <summary>
		/// Throws CommunicationException if a stream is already held. Otherwise it stores the
		/// stream and start rate, creates a new token source, resets the keep-alive time and starts
		/// the queue consumer. On failure it clears the stream again, reports the error and wraps
		/// it.
		/// </summary>
		public void Open(Stream stream, int startBaudrate, string streamName)
		{
			_streamName = streamName;

			_log.LogInformation($"Open(port={_streamName}).");

			if (IsOpen)
			{
				_log.LogError("Open: Port is already opened.");
				throw new CommunicationException($"The port {_streamName} is already opened.");
			}

			try
			{
				_transportStream = stream;
				_baudRate = startBaudrate;
				// A new source is needed because Close cancelled the previous one; reusing it
				// would end the new consumer at once.
				_cancellationTokenSource = new CancellationTokenSource();
				LastKeepAliveTime = DateTime.UtcNow;
				StartTaskQueue();
			}
			catch (Exception e)
			{
				_log.LogError(e, "Open: Error.");
				_transportStream = null;
				Error.Instance.Report(e);
				throw new CommunicationException(e.Message);
			}
		}

		/// <summary>
		/// The returned task is started by the queue consumer, not here, so it stays pending until
		/// Open has started the queue and every task queued before it has finished.
		/// </summary>
		public Task<string> GetSwIdAsync(byte address, int transmitRetries)
		{
			var task = new Task<string>(() =>
			{
				var request = LaBussProtocol.EncodeSwId(address);
				return LaBussProtocol.DecodeInformation(SendAndReceive(address, request, transmitRetries));
			});
			ScheduleTask(task);
			return task;
		}

		/// <summary>
		/// This class never reconfigures the stream's rate itself; it only raises this event with
		/// the rate the subscriber is to apply.
		/// </summary>
		public event SetBaudrateEventHandler SetBaudrate;

		internal void ChangeToDefaultBaudRate()
		{
			if (IsOpen)
			{
				_log.LogInformation($"ChangeToDefaultBaudRate: Setting baud rate to {_baudRate}.");
				SetBaudrate?.Invoke(this, new SetBaudrateEventArgs(_baudRate));
			}
		}

		internal void ChangeToFallbackBaudRate()
		{
			if (IsOpen && _fallbackBaudRate.HasValue)
			{
				_log.LogInformation($"ChangeToFallbackBaudRate: Setting baud rate to {_fallbackBaudRate.Value}.");
				SetBaudrate?.Invoke(this, new SetBaudrateEventArgs(_fallbackBaudRate.Value));
			}
		}

		/// <summary>
		/// True only when a fallback is set and differs from the start rate; start 9600 with
		/// fallback 9600 gives false.
		/// </summary>
		internal bool SupportsFallbackBaudRate()
		{
			return _fallbackBaudRate.HasValue && _fallbackBaudRate != _baudRate;
		}

		/// <summary>
		/// Runs on the caller's thread, not through the queue. With exactly one device and a
		/// maximum rate that is a key of SpeedSteps, it sends that key's mapped value in a
		/// ChangeBaudrate command. After the reply is decoded it raises SetBaudrate and pauses. In
		/// every other case it only logs a warning.
		/// </summary>
		internal void ChangeToMaximumBaudRate(byte address, int transmitRetries)
		{
			if (_devices.Count == 1)
			{
				if (_maximumBaudRate.HasValue)
				{
					if (LaBussProtocol.SpeedSteps.ContainsKey(_maximumBaudRate.Value))
					{
						var baudrateValue = LaBussProtocol.SpeedSteps[_maximumBaudRate.Value];
						var request = LaBussProtocol.EncodeCommand(address, CommandOffset.ChangeBaudrate,
							new[] { baudrateValue });
						// The event is raised only after the reply has been decoded, so the
						// command and its reply both travel at the old rate.
						LaBussProtocol.DecodeAck(SendAndReceive(address, request, transmitRetries));
						if (_maximumBaudRate.HasValue)
						{
							SetBaudrate?.Invoke(this, new SetBaudrateEventArgs(_maximumBaudRate.Value));
							_log.LogInformation($"ChangeToMaximumBaudRate: Changed baud rate to {_maximumBaudRate.Value}.");
						}

						// Leaves a 100 ms gap before the next exchange, which will run at the new
						// rate.
						Thread.Sleep(100);
					}
					else
					{
						_log.LogWarning($"ChangeToMaximumBaudRate: Baud rate {_maximumBaudRate} is not a standard baud rate.");
					}
				}
				else
				{
					_log.LogWarning("ChangeToMaximumBaudRate: No maximum rate defined.");
				}
			}
			else
			{
				_log.LogWarning("ChangeToMaximumBaudRate: Not allowed since more than 1 device is served.");
			}
		}

		/// <summary>
		/// Passes dontSendAck as true, so no acknowledge frame follows the device's reply to the
		/// call.
		/// </summary>
		internal Task KeepAliveAsync(byte address, int transmitRetries)
		{
			var task = new Task(() =>
			{
				_log.LogInformation("KeepAlive.");
				var request = LaBussProtocol.EncodeCall(address);
				LaBussProtocol.DecodeAck(SendAndReceive(address, request, transmitRetries, true));
			});
			ScheduleTask(task);
			return task;
		}

		/// <summary>
		/// The reply is not decoded; the task faults only if SendAndReceive throws, for example on
		/// a timeout.
		/// </summary>
		internal Task SetParAsync(byte address, ParameterIndex index, byte type, byte[] value, int transmitRetries)
		{
			var task = new Task(() =>
			{
				var fumogram = _fumo.EncodeSetPar(index, type, value);
				var request = LaBussProtocol.EncodeFumogram(address, fumogram, true);
				SendAndReceive(address, request, transmitRetries);
			});
			ScheduleTask(task);
			return task;
		}

		/// <summary>
		/// The single-index overload wraps the index in a one-element array and shares GetRaw with
		/// the array overload.
		/// </summary>
		internal Task<byte[]> GetRawAsync(byte address, ParameterIndex index, int maxDataBytes, int transmitRetries)
		{
			var task = new Task<byte[]>(() =>
			{
				return GetRaw(address, new[] { index }, maxDataBytes, transmitRetries);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<byte[]> GetRawAsync(byte address, ParameterIndex[] indexes, int maxDataBytes, int transmitRetries)
		{
			var task = new Task<byte[]>(() =>
			{
				return GetRaw(address, indexes, maxDataBytes, transmitRetries);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<byte[]> DownloadDataLogAsync(byte address, IProgress<int> progress, CancellationToken token, GenericLogSpec logSpec, int transmitRetries)
		{
			var task = new Task<byte[]>(() =>
			{
				return DownloadDataLog(address, progress, token, logSpec, transmitRetries);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<Upload1[]> GetUploadsAsync(byte address, CancellationToken token, IProgress<int> progress, int transmitRetries)
		{
			var task = new Task<Upload1[]>(() =>
			{
				return GetUploads(address, token, progress, transmitRetries);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<(bool, Upload2[])> GetUpload2sAsync(byte address, CancellationToken token, IProgress<int> progress, int transmitRetries)
		{
			var task = new Task<(bool, Upload2[])>(() =>
			{
				return GetUpload2s(address, token, progress, transmitRetries);
			});
			ScheduleTask(task);
			return task;
		}

		/// <summary>
		/// Cancelling the token stops the consumer and interrupts its wait on a running task. Tasks
		/// still queued stay in the collection and are started once a later Open begins a new
		/// consumer.
		/// </summary>
		internal void Close()
		{
			try
			{
				_log.LogInformation("Close.");

				if (IsOpen)
				{
					_cancellationTokenSource?.Cancel();
					_transportStream?.Dispose();
				}
			}
			catch (Exception e)
			{
				_log.LogError(e, "Close: Error.");
				Error.Instance.Report(e);
			}
			finally
			{
				// Cleared even when Dispose throws, so IsOpen reports closed afterwards.
				_transportStream = null;
			}
		}

		internal Task<LeProtResult> UploadFileAsync(byte address, string fileName, int fileChunkSize, Stream stream, IProgress<int> progress)
		{
			var task = new Task<LeProtResult>(() =>
			{
				return UploadFile(address, fileName, fileChunkSize, stream, progress);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<LeProtResult> DownloadFileAsync(byte address, string fileName, int fileChunkSize, Stream stream, IProgress<int> progress, CancellationToken token)
        {
			var task = new Task<LeProtResult>(() =>
			{
				return DownloadFile(address, fileName, fileChunkSize, stream, progress, token);
			});
			ScheduleTask(task);
			return task;
		}
		internal Task<LeProtResult> DownloadFileStreamAsync(byte address, string fileName, Stream stream, IProgress<int> progress, CancellationToken token, ushort chunkSize, int maxPartSize)
        {
			var task = new Task<LeProtResult>(() =>
			{
				return DownloadFileStream(address, fileName, stream, progress, token, chunkSize, maxPartSize);
			});
			ScheduleTask(task);
			return task;
		}
		internal Task<LeProtResult> DownloadFileListAsync(byte address, int fileChunkSize, Stream stream, IProgress<int> progress, CancellationToken token)
        {
			var task = new Task<LeProtResult>(() =>
			{
				return DownloadFileList(address, fileChunkSize, stream, progress, token);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<LeProtResult> DownloadFileListAsync(byte address, string directoryName, int fileChunkSize, Stream stream, IProgress<int> progress, CancellationToken token)
		{
			var task = new Task<LeProtResult>(() =>
			{
				return DownloadFileList(address, directoryName, fileChunkSize, stream, progress, token);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<FileXferFileInfo> DownloadFileInfoAsync(byte address, string filename)
        {
			var task = new Task<FileXferFileInfo>(() =>
			{
				return DownloadFileInfo2(address, filename);
			});
			ScheduleTask(task);
			return task;
		}

		internal Task<LeProtResult> DownloadAsync(byte address, string fileName, int fileChunkSize, Stream stream, IProgress<int> progress, DownloadMode downloadMode, CancellationToken token)
        {
			var task = new Task<LeProtResult>(() =>
			{
				return Download(address, fileName, fileChunkSize, stream, progress, downloadMode, token);
			});
			ScheduleTask(task);
			return task;
		}

		/// <summary>
		/// Uses a fixed 10 retries. A non-OK status becomes a Failure result rather than an
		/// exception, while a timeout from SendAndReceive still faults the task.
		/// </summary>
		internal Task<LeProtResult> DeleteFileAsync(byte address, string filename)
		{
			var task = new Task<LeProtResult>(() =>
			{
				const ushort transmitRetries = 10;
				IsCancelling = false;
				var request = LaBussProtocol.EncodeFileDelete(address, filename);
				var response = SendAndReceive(address, request, transmitRetries);
				_lastKeepAliveTime = DateTime.UtcNow;
				var status = LaBussProtocol.DecodeFileDelete(response);

				_log.LogInformation($"FileDelete: '{filename}', result={status}.");

				if (status != FileXferStatus.OK)
				{
					return LeProtResult.Failure(new Exception($"FileDelete failed: '{filename}', result ={ status }."));
				}

				return LeProtResult.OK;
			});
			ScheduleTask(task);
			return task;
		}

		/// <summary>
		/// Changing this flag also raises a change for CanCancelFileTransfer, because that property
		/// is derived from it.
		/// </summary>
		public bool IsCancelling
		{
			get => _isCancelling;

			private set
			{
				_isCancelling = value;
				OnPropertyChanged(nameof(IsCancelling));
				OnPropertyChanged(nameof(CanCancelFileTransfer));
			}
		}

		public bool FileUploadInProgress
		{
			get => _fileUploadInProgress;

			private set
			{
				_fileUploadInProgress = value;
				OnPropertyChanged(nameof(FileUploadInProgress));
				OnPropertyChanged(nameof(CanCancelFileTransfer));
			}
		}

		public bool FileDownloadInProgress
		{
			get => _fileDownloadInProgress;

			private set
			{
				_fileDownloadInProgress = value;
				OnPropertyChanged(nameof(FileDownloadInProgress));
				OnPropertyChanged(nameof(CanCancelFileTransfer));
			}
		}

		/// <summary>
		/// True only while an upload or download is running and no cancel has been requested yet.
		/// </summary>
		public bool CanCancelFileTransfer => !_isCancelling && (_fileUploadInProgress || _fileDownloadInProgress);

		/// <summary>
		/// Download and DownloadStream poll the same flag, so this call also stops downloads.
		/// </summary>
		public void CancelFileUpload()
		{
			_isCancelling = true;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Encodes the index request as a fumogram, wraps it in a frame, exchanges it, unwraps the
		/// answer and decodes the raw bytes. The byte counts in the debug lines are computed only
		/// when debug logging is enabled.
		/// </summary>
		private byte[] GetRaw(byte address, ParameterIndex[] indexes, int maxDataBytes, int transmitRetries)
		{
			var requestFumogram = _fumo.EncodeGetRawRequest(indexes, maxDataBytes);
			_log.LogDebug("GetRaw: Encoding fumogram.");
			var requestFrame = LaBussProtocol.EncodeFumogram(address, requestFumogram);
			if (_log.IsEnabled(LogLevel.Debug))
				_log.LogDebug("GetRaw: Sending request ({0} bytes) and receiving response.", requestFrame?.Count().ToString() ?? "null");
			var responseFrame = SendAndReceive(address, requestFrame, transmitRetries);
			if (_log.IsEnabled(LogLevel.Debug))
				_log.LogDebug("GetRaw: Received response ({0} bytes).", responseFrame?.Count().ToString() ?? "null");
			_log.LogDebug("GetRaw: Decoding fumogram.");
			var responseFumogram = LaBussProtocol.DecodeAnswer(responseFrame, LaBussTelegram.Call);
			if (_log.IsEnabled(LogLevel.Debug))
				_log.LogDebug("GetRaw: Decoded fumogram ({0} bytes).", responseFumogram?.Count().ToString() ?? "null");
			return _fumo.DecodeGetRaw(responseFumogram);
		}

		/// <summary>
		/// Holds an 8000 ms stream timeout for the whole download. Phase one writes the log spec
		/// with the confirm flag set, then reads it back until the read-back has
		/// GenericLogSpec.Length bytes. Phase two collects numbered batches and returns their data
		/// joined in order. A cancelled token returns whatever has been collected so far.
		/// </summary>
		private byte[] DownloadDataLog(byte address, IProgress<int> progress, CancellationToken token, GenericLogSpec logSpec, int transmitRetries)
		{
			using (_transportStream.ScopedTimeout(8000))
			{
				// Set log spec.
				var done = false;
				while (!done)
				{
					var confirmFrame = LaBussProtocol.EncodeLogFilter(address, LogCommand.Config, true, logSpec);
					LaBussProtocol.DecodeAck(SendAndReceive(address, confirmFrame, transmitRetries));

					var configFrame = LaBussProtocol.EncodeLogFilter(address, LogCommand.Config, false, logSpec);
					var configResponse = LaBussProtocol.DecodeLog(SendAndReceive(address, configFrame, transmitRetries));
					// A read-back of any other length repeats both the write and the read.
					if (configResponse.Length == GenericLogSpec.Length)
					{
						done = true;
						var log = GenericLogSpec.Deserialize(configResponse, 0);
						// The loop ends once the length matches, whether or not the spec is equal;
						// a mismatch only adds a 100 ms pause.
						if (!log.Equals(logSpec))
						{
							Thread.Sleep(100);
							break;
						}
					}

					if (token.IsCancellationRequested)
						break;
				}

				var buffer = new List<byte>();

				if (!token.IsCancellationRequested)
				{
					ushort batchCount = 0;
					ushort batchNum = 0;
					// Each batch response starts with a 2-byte batch count and a 2-byte batch
					// number, followed by data. Batch 0 is requested with First and later batches
					// with Next.
					do
					{
						var requestFrame = LaBussProtocol.EncodeLog(address, batchNum == 0 ? LogCommand.First : LogCommand.Next, false);

						byte[] responseFrame;
						var retry = 0;
						while (true)
						{
							try
							{
								// A retry count of 1 allows at most two sends per call. This outer
								// loop counts the timeouts and rethrows once transmitRetries of
								// them have occurred.
								responseFrame = SendAndReceive(address, requestFrame, 1);
								break;
							}
							catch (TimeoutException)
							{
								retry++;
								if (retry >= transmitRetries)
									throw;
								// After a timeout the request is re-encoded as Range, or as First
								// while batch 0 is still pending, so a retried request is not sent
								// as Next.
								requestFrame = LaBussProtocol.EncodeLog(address, batchNum == 0 ? LogCommand.First : LogCommand.Range, false);
							}
						}

						var response = LaBussProtocol.DecodeLog(responseFrame);
						// A reply shorter than 4 bytes, or one whose first four bytes read as
						// uint.MaxValue, means the data is not ready: wait 10 ms and send the same
						// kind of request again.
						if (response.Length >= 4 && BitConverter.ToUInt32(response, 0) != uint.MaxValue)
						{
							// Example: with batchNum 0, a reply with count 5 and number 1 is
							// appended and reports 20%. A repeat of number 1 is dropped. Number 3
							// while batchNum is 1 throws InvalidDataException.
							batchCount = BitConverter.ToUInt16(response, 0);
							if (batchCount < batchNum)
								throw new InvalidDataException(nameof(batchCount));
							var inBatchNumber = BitConverter.ToUInt16(response, 2);
							// A count of 0 together with number 0 means an empty log, so the
							// method returns an empty buffer.
							if (inBatchNumber == 0 && batchCount == 0)
								break;
							// Inside a do-while, continue jumps to the loop condition, so a
							// repeated batch is dropped and the next request is sent.
							if (batchNum == inBatchNumber)
								continue;
							if (batchNum != inBatchNumber - 1)
								throw new InvalidDataException("batchNumber");

							batchNum = inBatchNumber;
							buffer.AddRange(response.Skip(4));

							// Example: batch 3 of 8 gives 3 × 12.5 = 37.5, which is reported as
							// 37.
							progress?.Report((int)Math.Min(batchNum * (100.0 / batchCount), 100));
						}
						else
						{
							Thread.Sleep(10);
						}

						if (token.IsCancellationRequested)
							break;
					} while (batchNum == 0 || batchNum != batchCount);
				}

				return buffer.ToArray();
			}
		}

		/// <summary>
		/// Walks every (task, param) pair. The first reply gives the number of tasks, and the reply
		/// for param 0 of each task gives that task's parameter count. Example: with 2 tasks and 3
		/// parameters in task 0, it requests (0,0), (0,1), (0,2), then (1,0) and onwards. If the
		/// device reports zero tasks, the loop ends after that one reply.
		/// </summary>
		private Upload1[] GetUploads(byte address, CancellationToken token, IProgress<int> progress, int transmitRetries)
		{
			var uploads = new List<Upload1>();
			byte task = 0;
			byte maxTaskNumber = 0;
			ushort param = 0;
			ushort maxParamNumber = 0;

			do
			{
				if (token.IsCancellationRequested)
					break;

				var uploadFumogram = _fumo.EncodeUpload1(task, param);
				var uploadRequest = LaBussProtocol.EncodeFumogram(address, uploadFumogram);
				var uploadResponseFrame = SendAndReceive(address, uploadRequest, transmitRetries);
				var uploadResponseFumogram = LaBussProtocol.DecodeAnswer(uploadResponseFrame, LaBussTelegram.Call);
				try
				{
					var upload = FumoMasterProtocol.DecodeUpload1Response(uploadResponseFumogram);

					if (maxTaskNumber == 0)
						maxTaskNumber = upload.NumberOfTask;
					if (param == 0)
						maxParamNumber = upload.NumberOfParInTask;

					param++;
					// A task with no parameters is passed over like a finished one.
					if (param >= maxParamNumber)
					{
						param = 0;
						task++;
					}

					uploads.Add(upload);

					// Example: 4 tasks and 5 parameters, at task 1 and param 2, give 100 + 200/4/5
					// = 25 + 10 = 35. The Math.Max guards keep a count of zero out of the
					// divisors.
					progress?.Report(task * 100 / Math.Max((int)maxTaskNumber, 1) + param * 100 / Math.Max((int)maxTaskNumber, 1) / Math.Max((int)maxParamNumber, 1));
				}
				catch (Exception e)
				{
					var msg = $"Unable to decode an Upload1 structures ('{e.Message}').";
					Error.Instance.Report(msg, Environment.StackTrace);
					throw new CommunicationException(msg);
				}
			} while (task < maxTaskNumber);

			return uploads.ToArray();
		}

		/// <summary>
		/// A first request for one entry at offset 0 yields a Max field, and Max minus one is the
		/// expected count. Entries are then read 9 at a time from offset 1 until a name reads
		/// "[Empty]", a page holds fewer than 9 entries, or the token is cancelled. The returned
		/// flag is true only when the count read matches the expected count.
		/// </summary>
		private (bool, Upload2[]) GetUpload2s(byte address, CancellationToken token, IProgress<int> progress, int transmitRetries)
		{
			// first we get number of uploads
			var uploadFumogram = _fumo.EncodeUpload2Request(0, 1);
			var uploadRequestFrame = LaBussProtocol.EncodeFumogram(address, uploadFumogram);
			var uploadResponseFrame = SendAndReceive(address, uploadRequestFrame, transmitRetries);
			var uploadResponseFumogram = LaBussProtocol.DecodeAnswer(uploadResponseFrame, LaBussTelegram.Call);
			// The number of structures is the fumogram length divided by StructSize; integer
			// division ignores any trailing partial bytes.
			var maxUploads = _fumo.DecodeUpload2Response(uploadResponseFumogram, uploadResponseFumogram.Length / Upload2.StructSize);
			var numUploads = maxUploads[0].Max - 1;

			var uploads = new List<Upload2>();

			var done = false;
			ushort offset = 1;

			while (!token.IsCancellationRequested && !done)
			{
				uploadFumogram = _fumo.EncodeUpload2Request(offset, 9);
				uploadRequestFrame = LaBussProtocol.EncodeFumogram(address, uploadFumogram);
				uploadResponseFrame = SendAndReceive(address, uploadRequestFrame, transmitRetries);
				uploadResponseFumogram = LaBussProtocol.DecodeAnswer(uploadResponseFrame, LaBussTelegram.Call);

				try
				{
					var responses = uploadResponseFumogram.Length / Upload2.StructSize;
					var upload2s = _fumo.DecodeUpload2Response(uploadResponseFumogram, responses);

					// if its an empty we stop
					foreach (var upload2 in upload2s)
					{
						if (upload2.Name.BytesToString() != "[Empty]")
						{
							uploads.Add(upload2);
							// Example: 18 entries of 40 expected gives 45; Math.Max keeps a zero
							// count out of the divisor.
							progress?.Report(uploads.Count * 100 / Math.Max(numUploads, 1));
						}
						else
						{
							done = true;
							break;
						}
					}

					// A short page means the device has no further entries.
					if (responses < 9)
						done = true;

				}
				catch (Exception e)
				{
					var msg = "Unable to decode one or more upload2 structures ('" + e.Message + "').";
					Error.Instance.Report(msg, Environment.StackTrace);
					throw new CommunicationException(msg, e);
				}

				offset += 9;
			}

			if (numUploads != uploads.Count)
			{
				_log.LogWarning($"GetUpload2s: Expected {numUploads} parameters, but got {uploads.Count}.");
			}

			return (numUploads == uploads.Count, uploads.ToArray());
		}

		/// <summary>
		/// Makes up to transmitRetries + 1 attempts; 10 retries allows 11. Receive returns an empty
		/// array on a timeout or error, and an empty reply triggers the next attempt. If every
		/// attempt is empty it throws TimeoutException. Otherwise it sends an acknowledge unless
		/// dontSendAck is set. A closed port raises CommunicationException.
		/// </summary>
		private byte[] SendAndReceive(int address, byte[] request, int transmitRetries, bool dontSendAck = false)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (request.Length == 0)
			{
				throw new ArgumentException(nameof(request));
			}

			if (transmitRetries < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(transmitRetries));
			}

			_log.LogDebug("SendAndReceive called.");

			byte[] response = null;

			lock (_requestLock)
			{
				if (IsOpen)
				{
					var retryNumber = 0;

					// IsOpen is checked again on each attempt, so a Close on another thread ends
					// the retries.
					while ((response == null || response.Length == 0) && retryNumber <= transmitRetries && IsOpen)
					{
						if (retryNumber > 0)
						{
							_log.LogDebug("SendAndReceive: Send/receive. Retry no. {0}.", retryNumber);
						}

						// Discards stale input before every send, so a late reply to an earlier
						// attempt is not read as the reply to this one.
						Flush();
						Send(request);
						response = Receive();
						retryNumber++;
						// Updated after every attempt, including attempts that got no reply.
						LastKeepAliveTime = DateTime.UtcNow;
					}

					if (response == null || response.Length == 0)
					{
						_log.LogDebug("SendAndReceive: No connection to device or device is rebooted.");
						throw new TimeoutException("Timeout while reading.");
					}

					// send an acknowledge

					if (!dontSendAck)
					{
						_log.LogDebug("Sending acknowledge.");
						// Callers pass byte addresses, so the cast keeps the address unchanged.
						var ackRequest = LaBussProtocol.MasterEncodeAck((byte)address);
						Send(ackRequest);
					}
				}
				else
				{
					_log.LogError("SendAndReceive: The communication port is not open.");
					throw new CommunicationException("The communication port is not open.");
				}
			}

			return response;
		}

		/// <summary>
		/// Computes the CRC of the whole stream and sends the name, length and CRC in a start
		/// request. Each reply carries a status and the offset the device wants next, and the
		/// master answers with a part from that offset. When the offset equals the length, it sends
		/// a complete request and then an acknowledge. The stream must be seekable and report its
		/// Length.
		/// </summary>
		private LeProtResult UploadFile(byte address, string fileName, int fileChunkSize, Stream stream, IProgress<int> progress)
		{
			const ushort transmitRetries = 10;
			IsCancelling = false;
			var crc32 = Crc32.ComputeCrc32(stream);
			// Rewinds after the CRC pass so that reading starts at byte 0.
			stream.Seek(0, SeekOrigin.Begin);

			_log.LogInformation($"UploadFile: '{fileName}' length={stream.Length} crc32={crc32}.");

			var request = LaBussProtocol.EncodeUploadFileStart(address, fileName, (uint)stream.Length, crc32);
			// The reader is created without leaveOpen, so disposing it at the end also disposes
			// the caller's stream.
			using (var reader = new BinaryReader(stream))
			{
				FileUploadInProgress = true;
				try
				{
					while (true)
					{
						var response = SendAndReceive(address, request, transmitRetries);
						_lastKeepAliveTime = DateTime.UtcNow;
						var status = LaBussProtocol.DecodeFileXferStatus(response, out uint offset);

						if (status == FileXferStatus.OK)
						{
							// The slave has received the crc and length params and wants the data starting at position offset.
							if (offset == stream.Length)
							{
								// The slave already has the complete file
								_log.LogDebug("Slave already has the file.");

								// Send FileXferComplete
								request = LaBussProtocol.EncodeUploadFileComplete(address);
								// If this status is not OK, the loop breaks and the method falls
								// through to the Failure at the end.
								var possiblyLastStatusByte = LaBussProtocol.DecodeFileXferStatus(SendAndReceive(address, request, transmitRetries), out uint _);

								if (possiblyLastStatusByte == FileXferStatus.OK)
								{
									// Send ack.
									_log.LogDebug("Sending acknowledge.");
									request = LaBussProtocol.MasterEncodeAck(address);
									Send(request);
									return LeProtResult.OK;
								}

								break;
							}
							else if (offset > stream.Length)
							{
								var msg = $"Cannot transfer file from offset {offset}, file is only {stream.Length} bytes long.";
								_log.LogError(msg);
								return LeProtResult.Failure(new CommunicationException(msg));
							}
							else if (offset != stream.Position)
							{
								// Maybe the slave lost a previous packet.
								stream.Seek(offset, SeekOrigin.Begin);
							}

							// Transfer data starting at offset
							var buffer = new List<byte>();
							// The part payload is the 4-byte offset in BitConverter byte order,
							// followed by up to fileChunkSize bytes. Example: offset 512 with a
							// chunk size of 256 gives 260 bytes; near the end of the file
							// ReadBytes returns fewer.
							buffer.AddRange(BitConverter.GetBytes(offset));
							buffer.AddRange(reader.ReadBytes(fileChunkSize));
							request = LaBussProtocol.EncodeUploadFilePart(address, buffer.ToArray());
						}
						else
						{
							_log.LogDebug($"TransferStatus returned {status}.");
							return LeProtResult.Failure(new Exception($"TransferStatus returned {status}."));
						}

						// Progress follows the offset the device requested. Example: offset 3000
						// of 12000 reports 25.
						progress?.Report((int)Math.Min(offset * (100.0 / stream.Length), 100));

						// Checked after the next part has been prepared but before it is sent; the
						// abort frame is sent without waiting for a reply.
						if (IsCancelling)
						{
							_log.LogInformation("User aborted file transfer.");
							Send(LaBussProtocol.EncodeUploadFileAbort(address));
							return LeProtResult.Cancel;
						}
					}
				}
				finally
				{
					FileUploadInProgress = false;
				}
			}

			return LeProtResult.Failure(new Exception("This wouldn't happen in F#"));
		}

		/// <summary>
		/// A "file:" prefix marks a virtual file: the prefix is removed and the CRC check is
		/// skipped. List mode requests a listing of fileName instead of its contents. The first
		/// reply gives the size and CRC. For a non-virtual file request, a size of 0 together with
		/// a CRC of 0 sends a complete request and returns Failure with no exception.
		/// </summary>
		private LeProtResult Download(byte address, string fileName, int fileChunkSize, Stream stream, IProgress<int> progress, DownloadMode downloadMode, CancellationToken token)
		{
			const ushort transmitRetries = 10;
			IsCancelling = false;
			stream.Seek(0, SeekOrigin.Begin);

			var isVirtual = fileName.StartsWith("file:");
			if (isVirtual)
				fileName = fileName.Replace("file:", String.Empty);


			_log.LogDebug($"Download: {downloadMode} {fileName}.");
			var request = downloadMode == DownloadMode.List ? LaBussProtocol.EncodeFileList(address, fileName) : LaBussProtocol.EncodeFileRequest(address, fileName);
			var response = SendAndReceive(address, request, transmitRetries);
			_lastKeepAliveTime = DateTime.UtcNow;

			var info = LaBussProtocol.DecodeFileXferFileInfo(response);

			_log.LogDebug($"Download: {downloadMode} {fileName} length={info.FileSize} crc32={info.Crc32}.");

			if (info.FileSize == 0 && !isVirtual && info.Crc32 == 0 && downloadMode != DownloadMode.List)
			{
				Send(LaBussProtocol.EncodeRequestFileComplete(address));
				return LeProtResult.Failure(null);
			}

			// leaveOpen is true, so the caller's stream stays open after the writer is disposed.
			using (var binaryWriter = new BinaryWriter(stream, Encoding.UTF8, true))
			{
				FileDownloadInProgress = true;
				try
				{
					while (stream.Position < info.FileSize)
					{
						if (token.IsCancellationRequested)
							break;

						// Example: size 1000, position 768 and chunk size 256 give a request for
						// 232 bytes.
						var length = (int)Math.Min(info.FileSize - stream.Position, fileChunkSize);

						// Chunk sizes below 255 use the plain part request and 255 or more use the
						// fast one; 254 is plain and 255 is fast.
						if (fileChunkSize < byte.MaxValue)
						{
							request = LaBussProtocol.EncodeRequestFilePart(address, (uint)stream.Position, length);
						}
						else
						{
							request = LaBussProtocol.EncodeRequestFilePartFast(address, (uint)stream.Position, length);
						}
						var fileFrame = SendAndReceive(address, request, transmitRetries);
						var fileFumogram = LaBussProtocol.DecodeAnswer(fileFrame, LaBussTelegram.Call);
						// An empty answer writes nothing and leaves the position unchanged, so the
						// next pass requests the same part. A part at the wrong offset is logged
						// and dropped, with the same effect.
						if (fileFumogram.Length != 0)
						{
							fileFumogram = LaBussProtocol.DecodeFileOffset(fileFumogram, out var offset);
							if (offset == stream.Position)
							{
								binaryWriter.Write(fileFumogram);
							}
							else
							{
								var msg = $"File part request returned wrong offset. Expected: {stream.Position}, got: {offset}.";
								_log.LogError(msg);
							}

							_lastKeepAliveTime = DateTime.UtcNow;
						}

						progress?.Report((int)Math.Min(stream.Position * (100.0 / info.FileSize), 100));

						if (IsCancelling)
						{
							_log.LogInformation("User aborted file transfer.");
							Send(LaBussProtocol.EncodeRequestFileAbort(address));
							return LeProtResult.Cancel;
						}
					}

					// A token cancellation also breaks out of the loop to here, so a partial file
					// still gets a complete request and the CRC check.
					Send(LaBussProtocol.EncodeRequestFileComplete(address));

					// The CRC covers the whole stream from position 0, so any bytes already in the
					// stream beyond FileSize are included in it.
					stream.Seek(0, SeekOrigin.Begin);
					var crc32 = Crc32.ComputeCrc32(stream);
					if (isVirtual || crc32 == info.Crc32)
						return LeProtResult.OK;
					return LeProtResult.Failure(new CommunicationException($"File Download CRC Mismatch ( was 0x{crc32:X8}, expected 0x{info.Crc32:X8}"));
				}
				catch (Exception e)
				{
					_log.LogError(e, "Send: Failed writing to serial port.");
					Error.Instance.Report(e);
					return LeProtResult.Failure(e);
				}
				finally
				{
					FileDownloadInProgress = false;
				}
			}
		}
		/// <summary>
		/// Requests parts of up to maxPartSize bytes, and the device answers each part as count
		/// chunks of at most chunkSize bytes. A part's chunks are collected in memory and written
		/// only if every chunk arrived at the expected offset. The failure counter aborts the
		/// download once it exceeds 3 and is reset after each clean part. A failed part is
		/// requested again from the same position.
		/// </summary>
		private LeProtResult DownloadStream(byte address, string fileName, Stream stream, IProgress<int> progress, DownloadMode downloadMode, CancellationToken token, ushort chunkSize, int maxPartSize)
		{
			const ushort transmitRetries = 10;
			IsCancelling = false;
			stream.Seek(0, SeekOrigin.Begin);

			var isVirtual = fileName.StartsWith("file:");
			if (isVirtual)
				fileName = fileName.Replace("file:", String.Empty);


			_log.LogInformation($"DownloadStream: {downloadMode} {fileName}.");
			var request = downloadMode == DownloadMode.List ? LaBussProtocol.EncodeFileList(address, fileName) : LaBussProtocol.EncodeFileRequest(address, fileName);
			var response = SendAndReceive(address, request, transmitRetries);
			_lastKeepAliveTime = DateTime.UtcNow;

			var info = LaBussProtocol.DecodeFileXferFileInfo(response);

			_log.LogDebug($"DownloadStream: {downloadMode} {fileName} length={info.FileSize} crc32={info.Crc32}.");

			if (info.FileSize == 0 && !isVirtual && info.Crc32 == 0 && downloadMode != DownloadMode.List)
			{
				Send(LaBussProtocol.EncodeRequestFileComplete(address));
				return LeProtResult.Failure(null);
			}

			using (var binaryWriter = new BinaryWriter(stream, Encoding.UTF8, true))
			{
				FileDownloadInProgress = true;
				try
				{
					int failures = 0;
					while (stream.Position < info.FileSize)
					{

						if (token.IsCancellationRequested)
							break;

						// Example: maxPartSize 4096, chunkSize 512 and 3000 bytes remaining give
						// length 3000 and count ceil(5.86) = 6.
						var length = (uint)Math.Min(info.FileSize - stream.Position, maxPartSize);
						var count = (uint)Math.Ceiling((double)length / chunkSize);
						try
						{
							using (var mstream = new MemoryStream())
							{
								request = LaBussProtocol.EncodeRequestFilePartStream(address, (uint)stream.Position, length, chunkSize);
								bool chunkfailure = false;
								// No acknowledge is sent here, because the remaining chunks of the
								// part follow from the device without further requests.
								response = SendAndReceive(address, request, transmitRetries, true);
								byte[] responseFumogram = LaBussProtocol.DecodeAnswer(response, LaBussTelegram.Call);

								for (int i = 0; i < count; i++)
								{
									if (token.IsCancellationRequested)
										break;
									if (i > 0)
									{
										// Later chunks are read directly with Receive, without the
										// lock or a flush, since the device sends them unprompted.
										response = Receive();
										try
										{
											responseFumogram = LaBussProtocol.DecodeAnswer(response, LaBussTelegram.Call);
										}
										catch (Exception)
										{
											// Once the part is marked failed, its remaining chunks
											// are still read but are not decoded into the buffer.
											chunkfailure = true;
											failures++;
										}

									}
									if (responseFumogram.Length != 0 && !chunkfailure)
									{
										responseFumogram = LaBussProtocol.DecodeFileOffset(responseFumogram, out var offset);
										// The expected offset is the part's start position plus
										// the bytes collected so far for this part.
										if (offset == mstream.Position + stream.Position)
										{
											mstream.Write(responseFumogram, 0, responseFumogram.Length);
										}
										else
										{
											var msg = $"File part request returned wrong offset. Expected: {stream.Position + mstream.Position}, got: {offset}.";
											_log.LogError(msg);
											chunkfailure = true;
										}

										_lastKeepAliveTime = DateTime.UtcNow;
									}
								}
								// A bad chunk counts one failure and a failed part counts one
								// more. Two bad chunks plus the failed part give 3, which is not
								// above 3, so the part is retried.
								if (failures > 3)
								{
									return LeProtResult.Failure(new CommunicationException("Filepart toomany errors aborting"));
								}
								else
								{
									if (chunkfailure == false)
									{
										binaryWriter.Write(mstream.ToArray());
										progress?.Report((int)Math.Min(stream.Position * (100.0 / info.FileSize), 100));
										failures = 0;
									}
									else
									{
										failures++;
									}
								}
							}
						}
						catch (Exception e)
						{
							failures++;
							_log.LogError(e, "Downloadstream: substream failed, retrying.");
						}
						if (failures > 3)
						{
							return LeProtResult.Failure(new CommunicationException("Filepart toomany errors aborting"));
						}
						// Unlike Download, this cancel path sends no abort frame.
						if (IsCancelling)
						{
							_log.LogInformation("User aborted file transfer.");
							return LeProtResult.Cancel;
						}
					}

					Send(LaBussProtocol.EncodeRequestFileComplete(address));

					stream.Seek(0, SeekOrigin.Begin);
					var crc32 = Crc32.ComputeCrc32(stream);
					if (isVirtual || crc32 == info.Crc32)
						return LeProtResult.OK;
					return LeProtResult.Failure(new CommunicationException($"File Download CRC Mismatch ( was 0x{crc32:X8}, expected 0x{info.Crc32:X8}"));
				}
				catch (Exception e)
				{
					_log.LogError(e, "Send: Failed writing to serial port.");
					Error.Instance.Report(e);
					return LeProtResult.Failure(e);
				}
				finally
				{
					FileDownloadInProgress = false;
				}
			}
		}

		/// <summary>
		/// Performs only the opening file request exchange and returns the reported size and CRC;
		/// no part or complete request follows.
		/// </summary>
		private FileXferFileInfo DownloadFileInfo(byte address, string fileName)
		{
			const ushort transmitRetries = 10;

			var isVirtual = fileName.StartsWith("file:");
			if (isVirtual)
				fileName = fileName.Replace("file:", String.Empty);

			_log.LogInformation($"DownloadFileInfo: {fileName}.");
			var request = LaBussProtocol.EncodeFileRequest(address, fileName);
			var response = SendAndReceive(address, request, transmitRetries);
			_lastKeepAliveTime = DateTime.UtcNow;

			var info = LaBussProtocol.DecodeFileXferFileInfo(response);

			_log.LogDebug($"DownloadFileInfo: {fileName} length={info.FileSize} crc32={info.Crc32}.");

			return info;
		}

		/// <summary>
		/// Write failures are logged and reported but not rethrown, so SendAndReceive goes on to
		/// Receive, gets no reply and retries.
		/// </summary>
		private void Send(byte[] request)
		{
			try
			{
				_transportStream.Write(request, 0, request.Length);
				if (_log.IsEnabled(LogLevel.Information))
				{
					_log.LogDebug("Send: {0} bytes written to serial port.", request.Length);
					if (_log.IsEnabled(LogLevel.Trace))
					{
						var dump = StringUtilities.FormatBytes(request, "    ", 16);
						foreach (var line in dump)
						{
							_log.LogTrace(line);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex, "Send: Failed writing to serial port.");
				Error.Instance.Report(ex);
			}
		}

		/// <summary>
		/// ReadResponse pulls bytes through the callback, and each byte is also copied into
		/// loggedResponse so a partial frame can be dumped on failure. A timeout or any other
		/// exception returns an empty array, which SendAndReceive treats as no reply.
		/// </summary>
		private byte[] Receive()
		{
			_log.LogInformation("Receive called.");

			// The logByteFunc() is used just for storing a log.
			List<byte> loggedResponse = new List<byte>();
			Func<byte, byte> logByteFunc = value => { loggedResponse.Add(value); return value; };

			try
			{
				var frame = LaBussProtocol.ReadResponse(() =>
				{
					// The end of the stream, such as a dropped link, is no reply.
					var next = _transportStream.ReadByte();
					return logByteFunc(next >= 0 ? (byte)next : throw new EndOfStreamException());
				});
				if (_log.IsEnabled(LogLevel.Trace))
				{
					var dump = StringUtilities.FormatBytes(frame, "    ", 16);
					foreach (var line in dump)
					{
						_log.LogTrace(line);
					}
				}

				_log.LogInformation("Receive: Received {0} bytes.", frame.Length);
				return frame;
			}
			catch (TimeoutException)
			{
				if (_log.IsEnabled(LogLevel.Trace))
				{
					var dump = StringUtilities.FormatBytes(loggedResponse, "    ", 16);
					foreach (var line in dump)
					{
						_log.LogTrace(line);
					}
				}

				_log.LogWarning("Receive: Timeout ({0} bytes received).", loggedResponse.Count);
				return new byte[] { };
			}
			catch (Exception ex)
			{
				if (_log.IsEnabled(LogLevel.Trace))
				{
					var dump = StringUtilities.FormatBytes(loggedResponse, "    ", 16);
					foreach (var line in dump)
					{
						_log.LogTrace(line);
					}
				}

				_log.LogError(ex, "Receive: Exception.");
				Error.Instance.Report(ex);
				return new byte[] { };
			}
		}

		private void Flush()
		{
			// Treats the stream's Length as the number of unread bytes and reads them in one call.
			// Read may return fewer bytes, and only those are dumped.
			int length = (int)_transportStream.Length;
			if (length > 0)
			{
				byte[] bytes = new byte[length];
				var read = _transportStream.Read(bytes, 0, length);
				if (_log.IsEnabled(LogLevel.Trace))
				{
					var dump = StringUtilities.FormatBytes(bytes.Take(read), "    ", 16);
					foreach (var line in dump)
					{
						_log.LogTrace(line);
					}
				}

				_log.LogDebug("Flush: Flushed {0} bytes.", read);
			}
			else
			{
				_log.LogDebug("Flush: No bytes to flush.");
			}
		}

		private LeProtResult DownloadFile(byte address, string fileName, int fileChunkSize, Stream stream, IProgress<int> progress, CancellationToken token)
		{
			return Download(address, fileName, fileChunkSize, stream, progress, DownloadMode.File, token);
		}

		private LeProtResult DownloadFileStream(byte address, string fileName, Stream stream, IProgress<int> progress, CancellationToken token,ushort chunkSize,int maxPartSize)
		{
			return DownloadStream(address, fileName, stream, progress, DownloadMode.File, token, chunkSize, maxPartSize);
		}

		private LeProtResult DownloadFileList(byte address, int fileChunkSize, Stream stream, IProgress<int> progress, CancellationToken token)
		{
			return Download(address, String.Empty, fileChunkSize, stream, progress, DownloadMode.List, token);
		}

		private LeProtResult DownloadFileList(byte address, string directoryName, int fileChunkSize, Stream stream, IProgress<int> progress, CancellationToken token)
		{
			return Download(address, directoryName, fileChunkSize, stream, progress, DownloadMode.List, token);
		}

		private FileXferFileInfo DownloadFileInfo2(byte address, string fileName)
		{
			return DownloadFileInfo(address, fileName);
		}

		/// <summary>
		/// Adds the task without starting it; tasks queued while no consumer runs wait until Open
		/// starts one.
		/// </summary>
		private void ScheduleTask(Task task)
		{
			_tasksToSchedule.Add(task);
		}

		/// <summary>
		/// LongRunning gives the consumer its own thread. Exceptions from tasks are ignored here,
		/// but they stay on each task for its caller to observe. Cancellation from Close ends the
		/// consumer through the outer catch.
		/// </summary>
		private void StartTaskQueue()
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					foreach (var task in _tasksToSchedule.GetConsumingEnumerable(_cancellationTokenSource.Token))
					{
						try
						{
							task.Start();
							// Waiting before taking the next task keeps execution strictly serial.
							// A faulted task rethrows as AggregateException, which is ignored
							// here.
							task.Wait(_cancellationTokenSource.Token);
						}
						catch (Exception)
						{
							// Ignore
						}
					}
				}
				catch (Exception)
				{
					// Ignore
				}
			}, TaskCreationOptions.LongRunning);
		}

		/// <summary>
		/// File selects a file request and List selects a file-list request, both in Download and
		/// in DownloadStream.
		/// </summary>
		internal enum DownloadMode
		{
			File,
			List
		}
	}
}
