namespace ObbeNia.XYModem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixnemex.Core.Data;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Device for XYModem communication with a remote endpoint using a termninal program for sending and receiving
    /// files..
    /// </summary>
    public class XYModemDevice : Device, IFileStreamFactory, XYModemMaster.ITransferInfo
    {
        // Logger.
        private readonly ILogger log = Ixnemex.Common.Logging.ApplicationLogging.CreateLogger("Log.ObbeNia.XYModem.XYModemDevice");

        /// <summary>
        /// Features for plain X-Modem protocol: No CRC-16 and no 1K block payload. 
        /// </summary>
        public const XYModemFeatures XModem = (XYModemFeatures)0x0000;

        /// <summary>
        /// Features for X-Modem with CRC-16.
        /// </summary>
        public const XYModemFeatures XModemCrc = XYModemFeatures.Crc;

        /// <summary>
        /// Features for X-Modem with CRC-16 and 1K block payload.
        /// </summary>
        public const XYModemFeatures XModemCrc1K = XYModemFeatures.Crc | XYModemFeatures.OneKiloBlocks;

        /// <summary>
        /// Features for Y-Modem - same as X-Modem but with CRC-16 and file-info block in first data block.
        /// </summary>
        public const XYModemFeatures YModem = XYModemFeatures.Crc | XYModemFeatures.FileInfoBlock;

        /// <summary>
        /// Features for Y-Modem - same as X-Modem but with CRC-16, file-info block in first data block, and 1K block payload.
        /// </summary>
        public const XYModemFeatures YModem1K = XYModemFeatures.Crc | XYModemFeatures.FileInfoBlock | XYModemFeatures.OneKiloBlocks;

        /// <summary>
        /// Features we always want if we accept a transfer - CRC, file info block (YMODEM), and 1K block payload.
        /// </summary>
        private const XYModemFeatures ReceiveFeatures = YModem1K;

        /// <summary>
        /// Indicates if device is connected.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                // Both the port and the device thread must be running. The transfer states only
                // advance on that thread.
                return
                    (this._master?.IsOpen ?? false) &&
                    this.DeviceThreadRunning;
            }
        }

        #region States

        /// <summary>
        /// Current state of device in regard to receiving or transmitting files.
        /// </summary>
        internal enum State
        {
            /// <summary>
            /// System is idle - ready for receiving or transmitting files.
            /// </summary>
            Idle,

            /// <summary>
            /// Receiver is initiating transfer.
            /// </summary>
            RxInitiating,

            /// <summary>
            /// Receiver is requesting that sender transmits file.
            /// </summary>
            RxRequestingFile,

            /// <summary>
            /// Receiver is receiving file.
            /// </summary>
            RxReceivingBlocks,

            /// <summary>
            /// Receiver is waiting for/receiving EOT.
            /// </summary>
            RxReceivingEOT,

            /// <summary>
            /// Sender is initiating transfer and is ready to receive NAK or C.
            /// </summary>
            TxInitiating,

            /// <summary>
            /// Sender is awaiting transfer to be accepted.
            /// </summary>
            TxAwaitingReceiver,

            /// <summary>
            /// Sender is transmitting file.
            /// </summary>
            TxTransmittingBlocks,

            /// <summary>
            /// Sender is finalizing transmissions of file.
            /// </summary>
            TxEndOfTransmission
        }

        #endregion

        /// <summary>
        /// Indicates if file transfer is active - i.e. a state where we are receiving or transmittingg a file, and thus 
        /// communication with device is in exclusive state. 
        /// </summary>
        public bool IsTransferActive
        {
            get
            {
                return this._state != State.Idle;
            }
        }

        /// <summary>
        /// Get/set character used for padding data blocks to fill the entire block size. 
        /// </summary>
        public byte PaddingCharacter { get; set; }

        /// <summary>
        /// Used for creating file streams.
        /// </summary>
        private IFileStreamFactory FileStreamFactory { get; set; }

        /// <summary>
        /// Information about all values in this device.
        /// </summary>
        public override IEnumerable<ValueInfo> ValueInfoList
        {
            get
            {
                return new List<ValueInfo>();
            }
        }

        #region Constructors

        /// <summary>
        /// Creates device without communication parameters.
        /// </summary>
        public XYModemDevice() : base(null)
        {
        }

        /// <summary>
        /// Creates and initializes device.
        /// </summary>
        /// <param name="master">Master to use for communicating with device.</param>
        internal XYModemDevice(XYModemMaster master) : this()
        {
            // Log.
            this.log.LogDebug($"XYModemDevice constructor called.");

            // Set fields.
            this._master = master;

            // Set other fields.
            this.PaddingCharacter = XYModemPacket.Eof;
            // Timing is set before use. The receive and transmit handlers read these properties on
            // every call.
            this.UseSlowCommunicationTiming();
            // The device is its own file stream factory by default, and every file open goes
            // through FileStreamFactory.
            this.FileStreamFactory = this;
            this.Address = 0;
        }

        #endregion

        #region Connection/disconnection methods

        /// <summary>
        /// Connect with device, i.e. open connection.
        /// </summary>
        /// <param name="token">Token for concelling connection.</param>
        /// <param name="progress">Callback for reporting progress.</param>
        /// <param name="deviceInformationCheckCallback">Callback for checking device id and device type while connecting.</param>
        public override void Connect(CancellationToken token, IProgress<int> progress, DeviceInformationCheckCallback deviceInformationCheckCallback)
        {
            // Log.
            this.log.LogInformation($"Connect() called.");

            // Call base - start device thread.
            base.Connect(token, progress, deviceInformationCheckCallback);
        }

        /// <summary>
        /// Disconnect from device, i.e. close connection.
        /// </summary>
        public override void Disconnect()
        {
            // Log.
            this.log.LogInformation($"Disconnect() called.");

            // Cancel any ongoing transfer.
            this.CancelTransfer();

            // Stop device thread.
            this.StopDeviceThread();
        }

        #endregion

        #region General device methods

        /// <summary>
        /// Find value information for id.
        /// </summary>
        /// <param name="id">Id to find value information for.</param>
        /// <returns>Value information in case of success; otherwise null.</returns>
        public override ValueInfo FindValueInfo(string id)
        {
            // Log.
            this.log.LogError($"FindValueInfo(id) called - not relevant.");

            // Return null.
            return null;
        }

        /// <summary>
        /// Check if value information with specific id exists.
        /// </summary>
        /// <param name="id">Id to check.</param>
        /// <returns>True if value information exists; false if it does not.</returns>
        public override bool CheckValueInfoExist(string id)
        {
            // Return false.
            return false;
        }

        /// <summary>
        /// Read actual values from device.
        /// </summary>
        /// <param name="valueInfos">Array of value info objects for values to read from device.</param>
        /// <param name="forceRead">Indicates if we should ignore cache and force a read from device.</param> 
        /// <param name="progress">Progress interface for communicating read progress to caller.</param>
        /// <returns>Array with destructed values in case of success; null in case of timeout.
        /// Index in input array corresponds to value in the resulting array, i.e. resultArray[0] = value
        /// for inputArray[0].</returns>
        public override Ixnemex.Core.Data.Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress = null)
        {
            // Log.
            this.log.LogError($"ReadValues(valueInfos, forceRead, progressCallback) called - not relevant.");

            // Return null.
            return null;
        }

        /// <summary>
        /// Write values to device.
        /// The device will send the values to the top edge device, but will not actually attempt
        /// to commit them to device until CommitValues() is called. 
        /// </summary>
        /// <param name="values">Values to write to device.</param>
        /// <param name="progress">Progress interface for communicating write progress to caller.</param>
        public override void WriteValues(Ixnemex.Core.Data.Value[] values, IProgress<int> progress)
        {
            // Log.
            this.log.LogError($"WriteValues(values, progressCallback) called - not relevant.");
        }

        /// <summary>
        /// Use slow communication timing.
        /// </summary>
        public void UseSlowCommunicationTiming()
        {
            // Set times.
            this.TransmitTimeoutMsec = SlowTransmitTimeoutMsec;
            this.ReceiveFileRequestTimeoutMsec = SlowReceiveFileRequestTimeoutMsec;
            this.ReceivePacketStartTimeoutMsec = SlowReceivePacketStartTimeoutMsec;
            this.ReceivePacketSuccessiveTimeoutMsec = SlowReceivePacketSuccessiveTimeoutMsec;
        }

        /// <summary>
        /// Use fast communication timing.
        /// </summary>
        public void UseFastCommunicationTiming()
        {
            // Set times.
            this.TransmitTimeoutMsec = FastTransmitTimeoutMsec;
            this.ReceiveFileRequestTimeoutMsec = FastReceiveFileRequestTimeoutMsec;
            this.ReceivePacketStartTimeoutMsec = FastReceivePacketStartTimeoutMsec;
            this.ReceivePacketSuccessiveTimeoutMsec = FastReceivePacketSuccessiveTimeoutMsec;
        }

        /// <summary>
        /// IFileStreamFactory interface - gets name of factory.
        /// </summary>
        public string FactoryName
        {
            get
            {
                return "XYModemDevice";
            }
        }

        /// <summary>
        /// IFileStreamFactory interface - creates file stream object for opening specific file.
        /// </summary>
        /// <param name="fileName">Full path of file to open file stream on.</param>
        /// <param name="fileMode">File mode to open file with.</param>
        /// <param name="fileAccess">File access to open file with.</param>
        /// <returns>File stream object in case of succcess; null if error.</returns>
        public Stream CreateFileStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            // Log.
            this.log.LogDebug($"CreateFileStream(fileName={(fileName ?? "null")}, fileMode={fileMode}, fileAccess={fileAccess}) called.");

            // Create and return stream.
            return new System.IO.FileStream(fileName, fileMode, fileAccess);
        }

        /// <summary>
        /// IFileStreamFactory interface - gets record of file info.
        /// </summary>
        /// <param name="fileName">Full path of file to retrieve record for.</param>
        /// <returns>File record in case of success; null in case of error.</returns>
        public FileRecord GetFileRecord(string fileName)
        {
            // Log.
            this.log.LogDebug($"GetFileRecord(fileName={(fileName ?? "null")}) called.");

            // File name given?
            if (fileName == null)
            {
                // Error.
                throw new CommunicationException("You cannot call GetFileRecord without a file name.");
            }

            // Get file info.
            try
            {
                var fileInfo = new System.IO.FileInfo(fileName);
                this.log.LogDebug($"GetFileRecord: Full name = {fileInfo.FullName}, file length = {fileInfo.Length}.");
                return new FileRecord(fileInfo.FullName, fileInfo.Length);
            }
            catch
            {
                // Log.
                this.log.LogError($"GetFileRecord: No file info found.");

                // Error.
                return null;
            }
        }

        #endregion

        #region Fields

        // Current state.
        private State _state;

        // Lock that makes a new transfer's info and state one step against the idle clean-up.
        private readonly object _stateLock = new object();

        // Flag being set to indicate that transfer has been cancelled.
        private bool _cancelTransferLocally;

        // Master used for communicating.
        private readonly XYModemMaster _master;

        // Latest event args.
        private readonly object _latestEventArgsLock = new object();
        private XYModemEventArgs _latestEventArgs;

        #endregion

        #region Transfer cancel method

        /// <summary>
        /// Get flag indicating if transfer has been cancelled.
        /// </summary>
        public bool TransferCancelled
        {
            get
            {
                // A stopped device thread also counts as cancelled, so a ReceivePacket wait given
                // this object can stop when the thread stops.
                return this._cancelTransferLocally || !this.DeviceThreadRunning;
            }
        }

        /// <summary>
        /// Cancel file receiving or transmitting by interrupting receiving loop or transmitting sequence.
        /// </summary>
        public void CancelTransfer()
        {
            // Log.
            this.log.LogInformation($"CancelTransfer() called.");

            // Idle?
            if (this._state == State.Idle)
            {
                // Log.
                this.log.LogDebug($"CancelTransfer: Already idle - exiting.");

                // We are done.
                return;
            }

            // Set flag.
            this._cancelTransferLocally = true;

            // Wait for other thread to detect request and stop processing.
            while (this._state != State.Idle)
            {
                // This polls until the device thread sees the flag and returns to Idle. If the
                // device thread is not running, the state never changes and this loop does not
                // end.
                Thread.Sleep(100);
            }

            // Reset flag.
            this._cancelTransferLocally = false;

            // Log.
            this.log.LogDebug($"CancelTransfer: Done.");
        }

        #endregion


        #region Create value objects

        /// <summary>
        /// Create value object
        /// </summary>
        /// <param name="valueInfo">Value info object to create value object for.</param>
        /// <param name="value">Value corresponding to type information.</param>
        /// <returns>Value object in case of success; null in case of parsing error.</returns>
        public override Ixnemex.Core.Data.Value CreateValueObject(ValueInfo valueInfo, object value)
        {
            // Log.
            this.log.LogError($"CreateValueObject(valueInfo, double value) called - not relevant.");

            // Return null.
            return null;
        }

        #endregion

        #region Device thread

        /// <summary>
        /// Device thread - executes while communicating with device - polling device, subscribing on events,
        /// or whatever would be needed.
        /// This method is executed from device thread started and stopped in base class, and must 
        /// immediately stop executing when DeviceThreadRunning flag is reset.
        /// </summary>
        protected override internal void DeviceThread()
        {
            // Log.
            this.log.LogInformation($"DeviceThread(data) called.");

            // Create reset event for indicating when thread exits.
            this.DeviceThreadDone = new ManualResetEvent(false);

            // Keep going until we are told to stop.
            while (this.DeviceThreadRunning)
            {
                // Do specific method for current state.
                switch (this._state)
                {
                    case State.RxInitiating:
                        this.HandleState_RxInitiating();
                        break;

                    case State.RxRequestingFile:
                        this.HandleState_RxRequestingFile();
                        break;

                    case State.RxReceivingBlocks:
                    case State.RxReceivingEOT:
                        this.HandleState_RxReceivingBlocks();
                        break;

                    case State.TxInitiating:
                        this.HandleState_TxInitiating();
                        break;

                    case State.TxAwaitingReceiver:
                        this.HandleState_TxAwaitingReceiver();
                        break;

                    case State.TxTransmittingBlocks:
                        this.HandleState_TxTransmittingBlocks();
                        break;

                    case State.TxEndOfTransmission:
                        this.HandleState_TxEndOfTransmission();
                        break;

                    default:
                        this.HandleState_Idle();
                        break;
                }

                // Cancelled locally?
                if (this._cancelTransferLocally && this._state != State.Idle)
                {
                    // Warning.
                    this.log.LogWarning($"DeviceThread: Transfer cancelled locally.");

                    // Notify reception or transmission failed.
                    if (this._fileTransmitInfo != null)
                    {
                        this._fileTransmitInfo.CurrentFileStream?.Close();
                        this.NotifyTransmissionFailed(XYModemTransmissionErrorType.CancelLocal, string.Empty);
                    }
                    else if (this._fileReceiveInfo != null)
                    {
                        this._fileReceiveInfo.Dispose();
                        this.NotifyReceptionFailed(XYModemReceptionErrorType.CancelLocal, string.Empty);
                    }

                    // Curtail any ongoing transmission.
                    this.SetState(State.Idle);
                    this._fileTransmitInfo = null;
                    this._fileReceiveInfo = null;

                    // Set idle.
                    this.SetState(State.Idle);
                }
            }

            // Reset event to indicate that thread has finished.
            this.DeviceThreadDone.Set();

            // Log.
            this.log.LogDebug($"DeviceThread: Done.");
        }

        /// <summary>
        /// Idle - release any ongoing file transmit/receive info objects.
        /// </summary>
        private void HandleState_Idle()
        {
            lock (this._stateLock)
            {
                // A transfer begun since the state was read keeps its info.
                if (this._state != State.Idle)
                {
                    return;
                }

                // Clean up receive info.
                if (this._fileReceiveInfo != null)
                {
                    this._fileReceiveInfo = null;
                    GC.Collect();
                }

                // Clean up transmit info.
                if (this._fileTransmitInfo != null)
                {
                    this._fileTransmitInfo = null;
                    GC.Collect();
                }
            }

            // Idle - wait.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Set new state.
        /// </summary>
        /// <param name="newState">New state to set.</param>
        private void SetState(State newState)
        {
            // Changed?
            if (newState != this._state)
            {
                // Log.
                this.log.LogDebug($"Setting new state: {newState} (was: {this._state}).");

                // Indicate state change.
                this._state = newState;
            }
            else
            {
                // Log.
                this.log.LogDebug($"State unchanged: {newState}.");
            }
        }

        #endregion

        #region Receiving Files

        /// <summary>
        /// File receiving info record.
        /// </summary>
        private class FileReceiveInfo : IDisposable
        {
            #region Logger

            private readonly ILogger log = Ixnemex.Common.Logging.ApplicationLogging.CreateLogger("Log.ObbeNia.XYModem.XYModemDevice.FileReceiveInfo");

            #endregion

            #region File receive info constructor

            /// <summary>
            /// Creates and initializes file receive info record. 
            /// </summary>
            /// <param name="folder">Folder to save received file in. Must exist.</param>
            /// <param name="defaultFileName">Default file name to use if sender does not send any file name.
            /// Can be null or empty.</param>
            /// <param name="features">Features supported by protocol.</param>
            internal FileReceiveInfo(string folder, string defaultFileName, XYModemFeatures features)
            {
                // Log.
                this.log.LogDebug($"FileReceiveInfo constructor called " +
                                 $"(folder={folder}, defaultFileName={defaultFileName}, features={features}).");

                // Init.
                this.FileNames = new List<string>();
                this.Folder = folder;
                this.DefaultFileName = defaultFileName;
                this.CurrentBlockNumber = 0;
                this.CurrentBlockData = null;
                this.CurrentFileBytesReceived = 0;
                this.CurrentFileName = string.Empty;
                this.CurrentFileSize = null;
                this.CurrentFileStream = null;
                this.Features = features;
                this.ClearTimeoutCount();
            }

            #endregion

            #region Timeout methods
      
            // Timeout count.
            private int timeoutCount;

            // Max.  timeouts before giving up.
            internal const int MaxTimeouts = 10;

            // Number of attempts before forcing CRC-mode.
            private const int MaxCrcModeAttempts = 4;

            // Add timeout and fail if too many timeouts.
            internal bool AddTimeoutAndFail()
            {
                // Increment timeout count, and return value indicating if timeout count reached max.
                return ++this.timeoutCount >= FileReceiveInfo.MaxTimeouts;
            }

            // Clear timeout count - call when receiving packet.
            internal void ClearTimeoutCount()
            {
                // Clear.
                this.timeoutCount = 0;
            }

            // Indicate if still using CRC.
            internal bool StillUsingCrc()
            {
                // Return value indicating if still using CRC.
                return this.timeoutCount < FileReceiveInfo.MaxCrcModeAttempts;
            }

            #endregion

            #region Fields

            // Current values.
            private string folder;
            private string defaultFileName;
            private List<string> fileNames;
            private string currentFileName;
            private long? currentFileSize;
            private long currentFileBytesReceived;
            private XYModemFeatures features;
            private int currentBlockNumber;
            private byte[] currentBlockData;
            private Stream currentFileStream;

            #endregion

            #region Properties

            /// <summary>
            /// Folder to save received file to.
            /// </summary>
            internal string Folder
            {
                get
                {
                    return this.folder;
                }

                private set
                {
                    // Log.
                    this.log.LogDebug($"Folder set: {value ?? "null"}.");

                    // Save.
                    this.folder = value;
                }
            }

            /// <summary>
            /// Default file name to use for saving received file if no file name is received or adequately received.
            /// Can be null or empty.
            /// </summary>
            internal string DefaultFileName
            {
                get
                {
                    return this.defaultFileName;
                }

                private set
                {
                    // Log.
                    this.log.LogDebug($"DefaultFileName set: {value ?? "null"}.");

                    // Save.
                    this.defaultFileName = value;
                }
            }

            /// <summary>
            /// Received file names in case of bulk file transfer protocol.
            /// </summary>
            internal List<string> FileNames
            {
                get
                {
                    return this.fileNames;
                }

                private set
                {
                    // Log.
                    this.log.LogDebug($"FileNames set: {(value == null? "null" : value.Count().ToString())}.");

                    // Save.
                    this.fileNames = value;
                }
            }
            
            /// <summary>
            /// Full path of file currently being received.
            /// </summary>
            internal string CurrentFileName
            {
                get
                {
                    return this.currentFileName;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"CurrentFileName set: {value ?? "null"}.");

                    // Save.
                    this.currentFileName = value;
                }
            }

            /// <summary>
            /// Size of file currently being received - as specified by file info block received as first block by
            /// Y-Modem protocol.
            /// </summary>
            internal long? CurrentFileSize
            {
                get
                {
                    return this.currentFileSize;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"CurrentFileSize set: {(value.HasValue ? value.Value.ToString() : "null")}.");

                    // Save.
                    this.currentFileSize = value;
                }
            }            

            /// <summary>
            /// Number of bytes received for file currently being received.
            /// </summary>
            internal long CurrentFileBytesReceived
            {
                get
                {
                    return this.currentFileBytesReceived;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"CurrentFileBytesReceived set: {value}.");

                    // Save.
                    this.currentFileBytesReceived = value;
                }
            }

            /// <summary>
            /// Get/set feature flags.
            /// </summary>
            internal XYModemFeatures Features
            {
                get
                {
                    return this.features;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"Features set: {value}.");

                    // Save.
                    this.features = value;
                }
            }

            /// <summary>
            /// Get/set current block- and file-relative block number. For X/Y-modem, the current protocol block number is
            /// the lower eight bits of this number. 
            /// </summary>
            internal int CurrentBlockNumber
            {
                get
                {
                    return this.currentBlockNumber;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"CurrentBlockNumber set: {value}.");

                    // Save.
                    this.currentBlockNumber = value;
                }
            }

            /// <summary>
            /// Current protocol block number - for X/Y-modem, the lower eight bits of the current block number.
            /// </summary>
            internal byte CurrentProtocolBlockNumber
            {
                get
                {
                    // Return the lower 8 bits of the current block number.
                    return (byte)(this.CurrentBlockNumber & 0xff);
                }
            }
            
            /// <summary>
            /// Get/set block data of latest received block.
            /// </summary>
            internal byte[] CurrentBlockData
            {
                get
                {
                    return this.currentBlockData;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"CurrentBlockData set: {(value == null ? "null" : value.Count().ToString())}.");

                    // Save.
                    this.currentBlockData = value;
                }
            }

            /// <summary>
            /// Get/set stream used for writing to current file.
            /// </summary>
            internal Stream CurrentFileStream
            {
                get
                {
                    return this.currentFileStream;
                }

                set
                {
                    // Log.
                    this.log.LogDebug($"CurrentFileStream set: {(value == null ? "null" : "non-null")}.");

                    // Save.
                    this.currentFileStream = value;
                }
            }

            #endregion

            #region Resource clean-up

            //============================================================
            // IDisposable Support
            //============================================================

            /// <summary>
            /// Dispose this instance and free resources.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Gets or sets if disposed flag.
            /// <para>Is set after dispose has been called.</para>
            /// </summary>
            /// <value>If disposed value.</value>
            public bool IsDisposed { get; set; }

            /// <summary>
            /// Dispose any used resources.
            /// </summary>
            /// <param name="isDisposing">If disposing.</param>
            public void Dispose(bool isDisposing)
            {
                // Perform dispose?
                if (!this.IsDisposed)
                {
                    // Real dispose?
                    if (isDisposing)
                    {
                        // Close any open file stream.
                        if (this.currentFileStream != null)
                        {
                            // Protect code against exceptions.
                            try
                            {
                                // Close and dispose file stream.
                                this.currentFileStream.Close();
                                this.currentFileStream = null;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Indicate that object has been disposed.
                        this.IsDisposed = true;
                    }
                }
            }

            #endregion
        }  // FileReceiveInfo.

        // Timeouts.
        public int ReceiveFileRequestTimeoutMsec { get; set; }
        public int ReceivePacketStartTimeoutMsec { get; set; }
        public int ReceivePacketSuccessiveTimeoutMsec { get; set; }
        private const int SlowReceiveFileRequestTimeoutMsec = 6000;
        private const int FastReceiveFileRequestTimeoutMsec = 1000;
        private const int SlowReceivePacketStartTimeoutMsec = 10000;
        private const int FastReceivePacketStartTimeoutMsec = 2000;
        private const int SlowReceivePacketSuccessiveTimeoutMsec = 1000;
        private const int FastReceivePacketSuccessiveTimeoutMsec = 100;

        // Info with file receive status.
        private FileReceiveInfo _fileReceiveInfo;

        /// <summary>
        /// Event being raised as reception progresses.
        /// </summary>
        public event EventHandler<XYModemReceptionProgressEventArgs> ReceptionProgress;

        /// <summary>
        /// Event being raised when reception has finished successfully. 
        /// </summary>
        public event EventHandler<XYModemReceptionFinishedEventArgs> ReceptionFinished;

        /// <summary>
        /// Event being raised when reception has failed.
        /// </summary>
        public event EventHandler<XYModemReceptionFailedEventArgs> ReceptionFailed;
        
        /// <summary>
        /// Indicate that we want to receive a single file - target folder must exist.
        /// </summary>
        public void ReceiveFileBegin(string folder, string defaultFileName = null)
        {
            // Log.
            this.log.LogInformation($"ReceiveFileBegin(folder={folder ?? "null"}, defaultFileName={defaultFileName ?? "null"}) called.");

            // Check not connected: without the device thread the transfer never starts or ends.
            if (!this.IsConnected)
            {
                // Log.
                this.log.LogError($"ReceiveFileBegin: Disconnected.");

                // Error.
                throw new CommunicationException("XYModem: Attempt to receive file while disconnected.");
            }

            // Ongoing transfer?
            if (this._state != State.Idle)
            {
                // Log.
                this.log.LogError($"ReceiveFileBegin: State was not idle (existing state: {this._state}).");

                // Error.
                throw new CommunicationException("XYModem: Attempt to receive file while busy.");
            }

            // Initiate receiving.
            lock (this._stateLock)
            {
                this._fileReceiveInfo = new FileReceiveInfo(folder, defaultFileName, XYModemDevice.ReceiveFeatures);
                this.SetState(State.RxInitiating);
            }
        }

        /// <summary>
        /// Indicate that we want to receive one or more files - target folder must exist - and that first file to
        /// be received indcates if all files are sent as a bulk, or each file is sent individually with same
        /// structure.
        /// </summary>
        public void ReceiveFilesBegin(string folder)
        {
            // Log.
            this.log.LogInformation($"ReceiveFilesBegin(folder={folder ?? "null"}) called.");

            // Check not connected: without the device thread the transfer never starts or ends.
            if (!this.IsConnected)
            {
                // Log.
                this.log.LogError($"ReceiveFilesBegin: Disconnected.");

                // Error.
                throw new CommunicationException("XYModem: Attempt to receive files while disconnected.");
            }

            // Ongoing transfer?
            if (this._state != State.Idle)
            {
                // Log.
                this.log.LogError($"ReceiveFilesBegin: State was not idle (existing state: {this._state}).");

                // Error.
                throw new CommunicationException("XYModem: Attempt to receive files while busy.");
            }

            // Initiate receiving.
            lock (this._stateLock)
            {
                this._fileReceiveInfo = new FileReceiveInfo(folder, null, XYModemDevice.ReceiveFeatures);
                this.SetState(State.RxInitiating);
            }
        }

        /// <summary>
        /// Get latest event args for reception event - reception progress, finished or reception failed event args.
        /// Timestamp will indicate time of latest notification.
        /// </summary>
        /// <returns>Reception event args in case of success; null if no reception event has been raised yet or
        /// if latest event was transmission event.</returns>
        public XYModemReceptionEventArgs GetLatestReceptionEventArgs()
        {
            // Log.
            this.log.LogDebug($"GetLatestReceptionEventArgs() called.");

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Latest args transmission or reception.
                if (this._latestEventArgs is XYModemReceptionEventArgs)
                {
                    // Log.
                    this.log.LogDebug($"GetLatestReceptionEventArgs: " +
                    $"Object is {this._latestEventArgs.EventArgTypeName} - returning as base class.");

                    // Get event args.
                    return (XYModemReceptionEventArgs)this._latestEventArgs;
                }

                // Log.
                this.log.LogDebug($"GetLatestReceptionEventArgs: " +
                    $"Object is {(this._latestEventArgs == null ? "null" : this._latestEventArgs.EventArgTypeName)} - returning null.");

                // Return no event args - may exist or be null.
                return null;
            }
        }

        /// <summary>
        /// Get status of any ongoing transfer, or previously ongoing transfer,
        /// Out parameters are only set to values if return value of method is true.
        /// </summary>
        /// <param name="fileNames">Out: Names of files already received.</param>
        /// <param name="folder">Out: Folder files are received into.</param>
        /// <param name="bytesReceivedCurrentFile">Out: Number of bytes received for current file (if progress; else null).</param>
        /// <param name="bytesTotalCurrentFile">Out: Total number of bytes to receive for current file (if progress and known; else null).</param>
        /// <param name="currentFileName">Out: Name of file currently being received (if progress; else null).</param>
        /// <param name="errorType">Out: Error type of failed transfer (else null).</param>
        /// <param name="errorDetail">Out: Error details of failed transfer (else null).</param>
        /// <returns>True if any status value has been set; false if no status is available.</returns>
        public bool GetReceptionStatus(
            out IEnumerable<string> fileNames,
            out string folder,
            out long? bytesReceivedCurrentFile,
            out long? bytesTotalCurrentFile,
            out string currentFileName,
            out XYModemReceptionErrorType? errorType,
            out string errorDetail)
        {
            // Log.
            this.log.LogDebug($"GetReceptionStatus(out ...) called.");

            // Lock event args for latest transmission event.
            lock (this._latestEventArgsLock)
            {
                // Progress?
                XYModemReceptionProgressEventArgs latestProgress = this._latestEventArgs as XYModemReceptionProgressEventArgs;
                if (latestProgress != null)
                {
                    // Log.
                    this.log.LogDebug($"GetReceptionStatus: Getting progress status.");

                    // Get progress.
                    fileNames = latestProgress.FileNames;
                    folder = latestProgress.Folder;
                    bytesReceivedCurrentFile = latestProgress.BytesReceivedCurrentFile;
                    bytesTotalCurrentFile = latestProgress.BytesTotalCurrentFile;
                    currentFileName = latestProgress.CurrentFileName;
                    errorType = null;
                    errorDetail = null;
                    return true;
                }

                // Finished?
                XYModemReceptionFinishedEventArgs latestFinished = this._latestEventArgs as XYModemReceptionFinishedEventArgs;
                if (latestFinished != null)
                {
                    // Log.
                    this.log.LogDebug($"GetReceptionStatus: Getting finished status.");

                    // Get progress.
                    fileNames = latestFinished.FileNames;
                    folder = latestFinished.Folder;
                    bytesReceivedCurrentFile = null;
                    bytesTotalCurrentFile = null;
                    currentFileName = null;
                    errorType = null;
                    errorDetail = null;
                    return true;
                }

                // Failed?
                XYModemReceptionFailedEventArgs latestFailed = this._latestEventArgs as XYModemReceptionFailedEventArgs;
                if (latestFailed != null)
                {
                    // Log.
                    this.log.LogDebug($"GetReceptionStatus: Getting failed status ({latestFailed.ErrorType}: {latestFailed.ErrorDetail ?? "-"}.");

                    // Get progress.
                    fileNames = latestFailed.FileNames;
                    folder = latestFailed.Folder;
                    bytesReceivedCurrentFile = null;
                    bytesTotalCurrentFile = null;
                    currentFileName = null;
                    errorType = latestFailed.ErrorType;
                    errorDetail = latestFailed.ErrorDetail;
                    return true;
                }
            }

            // Log.
            this.log.LogDebug($"GetReceptionStatus: No status.");

            // No data.
            fileNames = null;
            folder = null;
            bytesReceivedCurrentFile = null;
            bytesTotalCurrentFile = null;
            currentFileName = null;
            errorType = null;
            errorDetail = null;
            return false;
        }

        /// <summary>
        /// Handler for state RxInitiating - ready to prepare to receive a file and is about to transmit 
        /// initial NAK or C resuest.
        /// </summary>
        private void HandleState_RxInitiating()
        {
            // Log.
            this.log.LogDebug($"HandleState_RxInitiating() called.");

            // No state info?
            if (this._fileReceiveInfo == null)
            {
                // Set idle.
                this.SetState(State.Idle);

                // Exit.
                return;
            }

            // Flush input and output.
            this._master.Flush(0);

            // Continue with transmitting NAK or C and protocol will proceed.
            this.SetState(State.RxRequestingFile);
        }

        /// <summary>
        /// Hadle state RxRequestingFile - ready to transmit initial NAK or C to request a file and wait for receiving
        /// file information.
        /// </summary>
        private void HandleState_RxRequestingFile()
        {
            // Log.
            this.log.LogDebug($"HandleState_RxRequestingFile() called.");

            // No state info?
            if (this._fileReceiveInfo == null)
            {
                // Set idle.
                this.SetState(State.Idle);

                // Exit.
                return;
            }

            // CRC wanted but too many attempts without answer?
            if ((this._fileReceiveInfo.Features & XYModemFeatures.Crc) != 0 && !this._fileReceiveInfo.StillUsingCrc())
            {
                // Indicate CRC we are no longer using CRC.
                this._fileReceiveInfo.Features &= ~XYModemFeatures.Crc;
            }

            // Use successive timeout when transmitting request for first file only.
            int firstTimeoutMsec = this._fileReceiveInfo.FileNames.Count == 0 ? this.ReceivePacketSuccessiveTimeoutMsec : 0;

            // Create packet.
            var packet = new NotAcknowledge((this._fileReceiveInfo.Features & XYModemFeatures.Crc) != 0);

            // Transmit initial packet to make transmitter send us a file.
            this._master.TransmitPacket(packet, this._fileReceiveInfo.Features, firstTimeoutMsec);

            // Receive a file block in long-wait mode as first.
            this.ReceiveFileBlock(this.ReceiveFileRequestTimeoutMsec, this.ReceivePacketSuccessiveTimeoutMsec);
        }

        /// <summary>
        /// Handler for receiving file blocks.
        /// </summary>
        private void HandleState_RxReceivingBlocks()
        {
            // Log.
            this.log.LogDebug($"HandleState_RxReceivingBlocks() called.");

            // Receive a file block in short-wait mode.
            this.ReceiveFileBlock(this.ReceivePacketStartTimeoutMsec, this.ReceivePacketSuccessiveTimeoutMsec);
        }

        /// <summary>
        /// Receive file block.
        /// </summary>
        private void ReceiveFileBlock(int firstTimeoutMsec, int successiveTimeoutMsec)
        {
            // Log.
            this.log.LogDebug($"ReceiveFileBlock(firstTimeoutMsec={firstTimeoutMsec}, successiveTimeoutMsec={successiveTimeoutMsec}) called.");

            // Init.
            bool acknowledge = false;
            // This is set only when a file info block arrives. A NAK then follows the ACK to
            // prompt the sender for the first data block.
            bool notAcknowledge = false;
            // This stays true unless the packet is accepted or recognised as a repeat. While true,
            // the packet counts toward the timeout limit and, outside RxRequestingFile, triggers a
            // NAK asking for a resend.
            bool retransmitRequestOrTimeout = true;
            // A block that arrives while requesting a file is treated as the start of a file. This
            // is the only point where block number 0 or 1 is accepted and where a file name is
            // chosen.
            bool startOfFile = this._state == State.RxRequestingFile;

            // Receive next packet.
            // Use long wait to force transmitter into transmitting a file as first response to our NAK or C.
            XYModemPacket packet = this._master.ReceivePacket(
                this._fileReceiveInfo.Features,
                firstTimeoutMsec,
                successiveTimeoutMsec,
                startOfFile,
                this);

            // Log.
            if (packet != null)
            {
                this.log.LogDebug($"ReceiveFileBlock: Got {packet}.");
            }

            // Cancelled? Exit now.
            if (this._cancelTransferLocally)
            {
                // Exit method.
                return;
            }

            // Valid packet received?
            if (packet != null && packet.Valid)
            {
                // Log.
                this.log.LogDebug($"ReceiveFileBlock: Packet is valid.");

                // Block packet?
                if (packet is FileBlock)
                {
                    // The state moves on before the block is checked. A failure later in this
                    // block therefore leaves the receiver in RxReceivingBlocks rather than
                    // re-requesting the file.
                    FileBlock fileBlock = (FileBlock)packet;

                    // At file start (i.e. no blocks received yet) - good answer from transmitter - indicating that
                    // it is ready to transmit the file.
                    // Set state now in case any of following operations fails. When receiving the next file block,
                    // handler for this state will resend NAK or C if too much time has passed.
                    if (startOfFile)
                    {
                        // Clear any timeout count.
                        this._fileReceiveInfo.ClearTimeoutCount();

                        // Continue with receiving blocks.
                        this.SetState(State.RxReceivingBlocks);
                    }

                    // Log.
                    this.log.LogDebug($"ReceiveFileBlock: Checking block number - startOfFile={startOfFile}, blockNo={fileBlock.BlockNumber}, currentProtocolBlockNo={this._fileReceiveInfo.CurrentProtocolBlockNumber}.");

                    // Correct block number? 
                    if ((startOfFile && (fileBlock.BlockNumber == 0 || fileBlock.BlockNumber == 1)) ||
                        (!startOfFile && fileBlock.BlockNumber == this._fileReceiveInfo.CurrentProtocolBlockNumber))
                    {
                        // File name only relevant during start of file.
                        if (startOfFile)
                        {
                            // Init.
                            string fileName = null;

                            // File details included?
                            if (fileBlock.FileInfo != null)
                            {
                                // Log.
                                this.log.LogDebug($"ReceiveFileBlock: Got file info (YMODEM).");

                                // Indicate file info block received.
                                this._fileReceiveInfo.Features |= XYModemFeatures.FileInfoBlock;

                                // Get file name from file info.
                                fileName = fileBlock.FileInfo.FileName;

                                // Is end of batch received (empty file name)?
                                if (string.IsNullOrEmpty(fileName))
                                {
                                    // Log.
                                    this.log.LogDebug($"ReceiveFileBlock: End of batch reception.");

                                    // Acknowledge.
                                    this._master.TransmitPacket(new Acknowledge(), this._fileReceiveInfo.Features);

                                    // Notify reception has finished if any bytes have been received yet.
                                    this.NotifyReceptionFinished();

                                    // Return to idle state.
                                    this.SetState(State.Idle);
                                    // Clearing the info after the final ACK ends the batch. The
                                    // finished event has already captured FileNames and Folder.
                                    this._fileReceiveInfo = null;

                                    // Exit method.
                                    return;
                                }

                                // Keep only the name part - the file is always stored directly in the target folder.
                                fileName = Path.GetFileName(fileName.Replace('\\', '/'));
                                // The name is cut down to its last segment after converting
                                // backslashes to slashes. For example, 'dir\\sub\\a.txt' becomes
                                // 'a.txt', so a received name cannot place the file outside
                                // Folder. '.' and '..' are dropped so the default name is used.
                                if (fileName == "." || fileName == "..")
                                {
                                    // A null here falls through to DefaultFileName below. If that
                                    // is also empty, the transfer is cancelled with NoFileName.
                                    fileName = null;
                                }

                                // Set size if given.
                                this._fileReceiveInfo.CurrentFileSize = (fileBlock.FileInfo.FileSize > 0) ? fileBlock.FileInfo.FileSize : null;

                                // Request transmission use CRC-16.
                                notAcknowledge = true;
                            }
                            else
                            {
                                // Log.
                                this.log.LogDebug($"ReceiveFileBlock: No file info (XMODEM).");

                                // Remove support for file info block.
                                this._fileReceiveInfo.Features &= ~XYModemFeatures.FileInfoBlock;

                                // X-Modem has no block 0: this first block is data block 1, written below.
                                this._fileReceiveInfo.CurrentBlockNumber = fileBlock.BlockNumber;
                            }

                            // Fix file name - empty/missing/invalid means no file name.
                            if (string.IsNullOrWhiteSpace(fileName))
                            {
                                // In X-Modem mode fileName is still null here, so the caller's
                                // default name is always used.
                                fileName = this._fileReceiveInfo.DefaultFileName;
                            }

                            // Get unique file name in folder by adding (x) before extension if name already exists.
                            fileName = this.GetUniqueFileNameInFolder(fileName);

                            // Got a file name?
                            if (string.IsNullOrWhiteSpace(fileName))
                            {
                                // Log.
                                this.log.LogDebug($"ReceiveFileBlock: Mssing/invalid file name.");

                                // Cancel transmission from sender end.
                                this._master.TransmitPacket(new Cancel(), this._fileReceiveInfo.Features);

                                // Notify reception failed.
                                this.NotifyReceptionFailed(XYModemReceptionErrorType.NoFileName, string.Empty);

                                // Return to idle state.
                                this.SetState(State.Idle);
                                this._fileReceiveInfo = null;

                                // Exit method.
                                return;
                            }

                            // Log.
                            this.log.LogDebug($"ReceiveFileBlock: File name: {fileName}.");

                            // Save file name for opening when data blocks are received.
                            this._fileReceiveInfo.CurrentFileName = fileName;
                        }

                        // Actual data included in block (i.e. not file info block)?
                        if (this._fileReceiveInfo.CurrentBlockNumber >= 1)
                        {
                            // CurrentBlockNumber is still 0 while the file info block is
                            // processed, so that block is never written to disk. Data is written
                            // from block 1 onwards.
                            try
                            {
                                // Open file for writing (truncating any existingg file) of not already open.
                                if (this._fileReceiveInfo.CurrentFileStream == null)
                                {
                                    // Open file for writing (truncating existing).
                                    this._fileReceiveInfo.CurrentFileStream = this.FileStreamFactory.CreateFileStream(
                                        Path.Combine(this._fileReceiveInfo.Folder, this._fileReceiveInfo.CurrentFileName),
                                        FileMode.CreateNew,
                                        FileAccess.Write);
                                }

                                // Write data to file.
                                this._fileReceiveInfo.CurrentFileStream.Write(fileBlock.Data, 0, fileBlock.Data.Count());

                                // Save block data.
                                this._fileReceiveInfo.CurrentBlockData = fileBlock.Data;

                                // Update total file byte count.
                                this._fileReceiveInfo.CurrentFileBytesReceived += fileBlock.Data.Count();
                            }
                            catch (Exception ex)
                            {
                                // Error.
                                Error.Instance.Report(ex);

                                // Notify reception failed.
                                this.NotifyReceptionFailed(XYModemReceptionErrorType.FileWriteError, ex.Message);

                                // Return to idle state.
                                this.SetState(State.Idle);
                                this._fileReceiveInfo = null;

                                // Cancel transmission from sender end.
                                this._master.TransmitPacket(new Cancel(), XYModemFeatures.FileInfoBlock);

                                // Exit method with error.
                                return;
                            }
                        }

                        // Flag to transmit ACK.
                        acknowledge = true;

                        // Don't include this input packet when calculating timeout.
                        retransmitRequestOrTimeout = false;

                        // Increment to next block number to receive.
                        this._fileReceiveInfo.CurrentBlockNumber++;
                    }
                    else if (!startOfFile && fileBlock.BlockNumber == (byte)(this._fileReceiveInfo.CurrentProtocolBlockNumber - 1))
                    {
                        // If transmitter still awaiting acceptance (i.e. we are awaiting file encoding info) then 
                        // Re-transmit ACK to give transmitter a chance to escape retransmissions.
                        acknowledge = this._state != State.RxRequestingFile;

                        // Don't include this input packet when calculating timeout.
                        retransmitRequestOrTimeout = false;
                    }

                    // Fallback for leaving startofFile state.
                    this.SetState(State.RxReceivingBlocks);
                }
                else if (packet is EndOfTransmission)
                {
                    // EOT received after final padded data block
                    // Transmit ACK, close file, exit 
                    if (this._state == State.RxReceivingBlocks)
                    {
                        // Truncate file if last block is not full - last byte(s) have been padded.
                        if (this._fileReceiveInfo.CurrentBlockNumber > 1)
                        {
                            // Do we know file size to use for truncating file stream?
                            long numStuffingBytes = 0;
                            // The sender pads the last block to full size. With a known size, the
                            // excess is the received count minus the announced size. For example,
                            // 3 blocks of 1024 make 3072 bytes; with a size of 3000, 72 bytes are
                            // stuffing.
                            if (this._fileReceiveInfo.CurrentFileSize != null)
                            {
                                // Calculate number of stuffing bytes in last block.
                                numStuffingBytes = this._fileReceiveInfo.CurrentFileBytesReceived - this._fileReceiveInfo.CurrentFileSize.Value;
                            }
                            else
                            {
                                // Count number of padding bytes.
                                if (this._fileReceiveInfo.CurrentBlockData != null)
                                {
                                    // Without a size (X-Modem, or a Y-Modem size of 0), trailing
                                    // PaddingCharacter bytes of the last block are counted as
                                    // padding. A file whose real data ends in that character loses
                                    // those bytes as well.
                                    for (int i = this._fileReceiveInfo.CurrentBlockData.Count() - 1; i >= 0; i--)
                                    {
                                        // Break if non-padding data byte found.
                                        if (this._fileReceiveInfo.CurrentBlockData[i] != this.PaddingCharacter)
                                        {
                                            // Only the trailing run counts. A padding byte inside
                                            // the data stops the count.
                                            break;
                                        }

                                        // Count byte as stuffing byte.
                                        numStuffingBytes++;
                                    }
                                }
                            }

                            // Delete stuffing/padding bytes of last block.
                            if (numStuffingBytes > 0)
                            {
                                // Delete.
                                long newLength = this._fileReceiveInfo.CurrentFileStream.Length - numStuffingBytes;
                                // This guard avoids a negative length if the announced size is
                                // larger than what was received. In that case numStuffingBytes is
                                // negative and skipped anyway.
                                if (newLength >= 0)
                                {
                                    this._fileReceiveInfo.CurrentFileStream.SetLength(newLength);
                                }
                            }

                            // Close old file.
                            this._fileReceiveInfo.CurrentFileStream.Close();
                            // The stream is cleared so the next file of a batch opens a new
                            // stream. CreateFileStream uses FileMode.CreateNew, which fails if the
                            // file already exists; GetUniqueFileNameInFolder picks a free name
                            // beforehand.
                            this._fileReceiveInfo.CurrentFileStream = null;

                            // Add completed file to list of received files.
                            this._fileReceiveInfo.FileNames.Add(this._fileReceiveInfo.CurrentFileName);
                        }

                        // Wait for EOT if not already done (if we just finished oen file of several).
                        this.SetState(State.RxReceivingEOT);
                    }
                    else if (this._state == State.RxReceivingEOT)
                    {
                        // Flag to transmit ACK.
                        acknowledge = true;

                        // Don't include this input packet when calculating timeout.
                        retransmitRequestOrTimeout = false;

                        // End of transmissing for current file.
                        // If we are supporting file-info block protocol (i.e. YMODEM), then sender may send next file.
                        if ((this._fileReceiveInfo.Features & XYModemFeatures.FileInfoBlock) != 0)
                        {
                            // Re-initialize for next file.
                            this._fileReceiveInfo.CurrentBlockNumber = 0;
                            // These are reset for the next Y-Modem file. FileNames is kept so
                            // finished and progress events list every file of the batch.
                            this._fileReceiveInfo.CurrentBlockData = null;
                            this._fileReceiveInfo.CurrentFileBytesReceived = 0;
                            this._fileReceiveInfo.CurrentFileName = string.Empty;
                            this._fileReceiveInfo.CurrentFileSize = null;

                            // Go back to state of requesting file.
                            this.SetState(State.RxRequestingFile);
                        }
                        else
                        {
                            // Notify reception has finished.
                            this.NotifyReceptionFinished();

                            // Set idle.
                            this.SetState(State.Idle);
                            // This is the X-Modem path: one file only, finished on the second EOT.
                            this._fileReceiveInfo = null;
                        }
                    }
                }
                else if (packet is Cancel)
                {
                    // Receive canceled - notify failed.
                    retransmitRequestOrTimeout = false;

                    // Curtail any ongoing transmission.
                    if (this._fileReceiveInfo.CurrentFileStream != null)
                    {
                        // The partly written file is closed but kept on disk when the sender
                        // cancels.
                        this._fileReceiveInfo.CurrentFileStream.Close();
                        this._fileReceiveInfo.CurrentFileStream = null;
                    }

                    // Warning - cancelled by remote end.
                    this.log.LogWarning($"ReceiveFileBlock: Transfer cancelled by remote end.");

                    // Notify reception failed.
                    this.NotifyReceptionFailed(XYModemReceptionErrorType.CancelRemote, string.Empty);

                    // Set idle.
                    this.SetState(State.Idle);
                    this._fileTransmitInfo = null;
                }
                else
                {
                    // All other frame types can be ignored.

                    // Curtail any ongoing transmission.
                    if (this._fileReceiveInfo.CurrentFileStream != null)
                    {
                        // Any other valid packet closes the current file stream. A later data
                        // block then reopens the same name with CreateNew.
                        this._fileReceiveInfo.CurrentFileStream.Close();
                        this._fileReceiveInfo.CurrentFileStream = null;
                    }
                }
            }

            // Transmit ACK?
            if (acknowledge)
            {
                // Clear any timeout count.
                this._fileReceiveInfo?.ClearTimeoutCount();

                // Notify progress.
                this.NotifyReceptionProgress();

                // Transmit.
                this._master.TransmitPacket(new Acknowledge(), this._fileReceiveInfo?.Features ?? XYModemFeatures.FileInfoBlock);
            }

            // Transmit NAK?
            if (notAcknowledge)
            {
                // Transmit.
                this._master.TransmitPacket(new NotAcknowledge(this._fileReceiveInfo.Features.HasFlag(XYModemFeatures.Crc)), this._fileReceiveInfo.Features);
            }

            // Transmit re-requested or timeout?
            if (retransmitRequestOrTimeout)
            {
                // Increment timeout count, fail on too many timeouts.
                if (this._fileReceiveInfo.AddTimeoutAndFail())
                {
                    // Determine error type.
                    XYModemReceptionErrorType errorType = XYModemReceptionErrorType.Unknown;
                    // Every timeout or invalid packet counts. FileReceiveInfo.MaxTimeouts (10) in
                    // a row ends the transfer, and any accepted block resets the count.
                    string detail = string.Empty;
                    // An invalid packet reports its type name as detail. Any other packet that
                    // reaches the limit reports Unknown with an empty detail.
                    if (packet == null)
                    {
                        // Timeout.
                        errorType = XYModemReceptionErrorType.Timeout;
                    }
                    else if (!packet.Valid)
                    {
                        // Next packet had errors.
                        errorType = XYModemReceptionErrorType.InvalidPacket;
                        // Reaching this line needs a packet that is not null, so the type name is
                        // available.
                        detail = packet.PacketTypeName;
                    }

                    // Notify failed, with the partly written file closed.
                    this._fileReceiveInfo.Dispose();
                    this.NotifyReceptionFailed(errorType, detail);

                    // Transmit cancel.
                    this._master.TransmitPacket(new Cancel(), this._fileReceiveInfo.Features);

                    // Set idle.
                    this.SetState(State.Idle);
                    // Clearing the info after SetState(Idle) makes the idle handler and the notify
                    // methods see no active reception.
                    this._fileReceiveInfo = null;

                    // Exit method.
                    return;
                }
                else if (this._state != State.RxRequestingFile)
                {
                    // Transmit NAK to request retransmit of same block - not CRC as we already have established
                    // communication.
                    this._master.TransmitPacket(new NotAcknowledge(false), this._fileReceiveInfo.Features);

                    // Notify just in case we want to allow user to abort.
                    this.NotifyReceptionProgress();
                }
            }
        }

        /// <summary>
        /// Get a unique versio of file name in the current folder defder for file transmission.
        /// If file name is, say, 'filename.ext' and that file already exist in folder, the result will be 'filename(1).ext'.
        /// </summary>
        /// <param name="fileName">File name to get unique file name for.</param>
        /// <param name="maxAttempts">Maximum number of attempts before giving.</param>
        /// <returns>Unique file name in folder in case of success; otherwise original file name.</returns>
        private string GetUniqueFileNameInFolder(string fileName, int maxAttempts = 10000)
        {
            // Log.
            this.log.LogDebug($"GetUniqueFileNameInFolder(fileName={fileName ?? "null"}, maxAttempts={maxAttempts}) called.");

            // Analyze file name for operations.
            var fileNameOnly = Path.GetFileNameWithoutExtension(fileName);
            // These are taken from the requested name. For example, 'log.txt' yields 'log' and
            // '.txt', giving candidates 'log(1).txt', 'log(2).txt' and so on.
            var fileExtensionOnly = Path.GetExtension(fileName);
            // Any error, such as a missing folder, is swallowed and the original name is returned.
            // The CreateNew open later then decides whether the write succeeds.
            try
            {
                // Create a hash set of all file paths in folder.
                var existingFiles = new HashSet<string>(Directory.GetFiles(this._fileReceiveInfo.Folder));

                // Check for unique file name.
                for (int i = 0; i < maxAttempts; i++)
                {
                    // Create test file name.
                    var testFileName = i == 0 ? fileName : $"{fileNameOnly}({i}){fileExtensionOnly}";

                    // Create full file path.
                    var testFilePath = Path.Combine(this._fileReceiveInfo.Folder, testFileName ?? "null");

                    // Check for existance.
                    if (!existingFiles.Contains(testFilePath))
                    {
                        // Log.
                        this.log.LogDebug($"GetUniqueFileNameInFolder: Returning {testFileName}.");

                        // This is a unique file name.
                        return testFileName;
                    }
                }
            }
            catch
            {
            }

            // Log.
            this.log.LogDebug($"GetUniqueFileNameInFolder: Failed to find unique name - just returning original file name.");

            // File name was not unique, but return name anyway.
            return fileName;
        }

        /// <summary>
        /// Notify progress in file reception.
        /// </summary>
        private void NotifyReceptionProgress()
        {
            // Log.
            this.log.LogDebug($"NotifyReceptionProgress() called.");

            // Create event args with reception progress for latest transmission event.
            var eventArgs = this._fileReceiveInfo != null ? 
                new XYModemReceptionProgressEventArgs(
                    this._fileReceiveInfo.FileNames, 
                    this._fileReceiveInfo.Folder,
                    this._fileReceiveInfo.CurrentFileBytesReceived,
                    this._fileReceiveInfo.CurrentFileSize, 
                    this._fileReceiveInfo.CurrentFileName) : null;

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Log.
                if (this.log.IsEnabled(LogLevel.Debug))
                {
                    // The log only runs when debug is enabled, because counting FileNames is not
                    // free.
                    if (eventArgs != null)
                    {
                        this.log.LogDebug(
                            $"NotifyReceptionProgress: " +
                            $"filesNames={eventArgs.FileNames.Count()}, " +
                            $"folder={eventArgs.Folder ?? "null"}, " +
                            $"bytesReceivedCurrentFile={eventArgs.BytesReceivedCurrentFile}, " +
                            $"bytesTotalCurrentFile={eventArgs.BytesTotalCurrentFile}, " +
                            $"currentFileName={eventArgs.CurrentFileName ?? "null"}.");
                    }
                    else
                    {
                        this.log.LogDebug($"NotifyReceptionProgress: No data.");
                    }
                }

                // Remember event args for external polling with GetLatestReceptionEventArgs().
                this._latestEventArgs = eventArgs;
            }

            // Raise event on another thread in case delegate takes long time to exeucte.
            if (eventArgs != null)
            {
                // The handler runs on the thread pool, so the device thread never waits on
                // subscribers. Handlers can run out of order and after the state has already moved
                // on.
                Task.Run(
                    () =>
                    {
                        this.ReceptionProgress?.Invoke(this, eventArgs);
                    });
            }
        }

        /// <summary>
        /// Notify reception finished.
        /// </summary>
        private void NotifyReceptionFinished()
        {
            // Log.
            this.log.LogDebug($"NotifyReceptionFinished() called.");

            // Create event args with reception finished for latest transmission event.
            var eventArgs = this._fileReceiveInfo != null ?
                new XYModemReceptionFinishedEventArgs(
                    this._fileReceiveInfo.FileNames,
                    this._fileReceiveInfo.Folder) : null;

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Log.
                if (eventArgs != null)
                {
                    this.log.LogDebug(
                        $"NotifyReceptionFinished: " +
                        $"filesNames={eventArgs.FileNames.Count()}, " +
                        $"folder={eventArgs.Folder ?? "null"}.");
                }
                else
                {
                    this.log.LogDebug($"NotifyReceptionFinished: No data.");
                }

                // Remember event args for external polling with GetLatestReceptionEventArgs().
                this._latestEventArgs = eventArgs;
            }

            // Raise event on another thread in case delegate takes long time to exeucte.
            Task.Run(
                () =>
                {
                    // This is raised even when eventArgs is null, so handlers must accept null
                    // args.
                    this.ReceptionFinished?.Invoke(this, eventArgs);
                });
        }

        /// <summary>
        /// Notify reception failed.
        /// </summary>
        /// <param name="errorType">Type of error.</param>
        /// <param name="errorDetail">Details of error.</param>
        private void NotifyReceptionFailed(XYModemReceptionErrorType errorType, string errorDetail)
        {
            // Log.
            this.log.LogDebug($"NotifyReceptionFailed() called.");

            // Create event args with reception failed for latest transmission event.
            var eventArgs = this._fileReceiveInfo != null ?
                new XYModemReceptionFailedEventArgs(
                    this._fileReceiveInfo.FileNames,
                    this._fileReceiveInfo.Folder,
                    errorType,
                    errorDetail) : null;

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Log.
                if (eventArgs != null)
                {
                    this.log.LogDebug(
                        $"NotifyReceptionFailed: " +
                        $"filesNames={eventArgs.FileNames.Count()}, " +
                        $"folder={eventArgs.Folder ?? "null"}, " +
                        $"errorType={eventArgs.ErrorType}, " +
                        $"errorDetail={eventArgs.ErrorDetail ?? "null"}.");
                }
                else
                {
                    this.log.LogDebug($"NotifyReceptionFailed: No data.");
                }

                // Remember event args for external polling with GetLatestReceptionEventArgs().
                this._latestEventArgs = eventArgs;
            }


            // Raise event on another thread in case delegate takes long time to exeucte.
            Task.Run(
                () =>
                {
                    // This is raised even when eventArgs is null, so handlers must accept null
                    // args.
                    this.ReceptionFailed?.Invoke(this, eventArgs);
                });
        }

        #endregion

        #region Transmitting Files

        /// <summary>
        /// Info with file transmit status.
        /// </summary>
        private class FileTransmitInfo
        {
            #region Constructor
            
            /// <summary>
            /// Creates and initializes file transmit info.
            /// </summary>
            /// <param name="filePaths">Transmit file paths.</param>
            /// <param name="features">Features to use for transmission.</param>
            /// <param name="fileStreamFactory">Factory used for retrieving file records.</param>
            internal FileTransmitInfo(
                IEnumerable<string> filePaths, 
                XYModemFeatures features, 
                IFileStreamFactory fileStreamFactory)
            {
                // Log.
                var filePathCollection = filePaths as IList<string>;
                // The path list is materialised once because it is counted and then enumerated.
                if (filePathCollection == null)
                {
                    filePathCollection = filePaths.ToList();
                }
                this._log.LogDebug($"FileTransmitInfo constructor called " +
                    $"(filePaths={filePathCollection.Count}, features={features}, fileStreamFactory={fileStreamFactory.FactoryName}).");

                // Set values.
                this.Files = new List<FileRecord>();
                foreach (var path in filePathCollection)
                {
                    // An empty path is stored as a null record. It marks the Y-Modem end of batch
                    // and is sent as a file info block with an empty name from a MemoryStream. A
                    // path without a record throws, so it is not sent as that marker.
                    this.Files.Add(path.Length > 0 ? fileStreamFactory.GetFileRecord(path) ?? throw new CommunicationException($"XYModem: No file {path} to transmit.") : null);
                }

                // Features can still change during the transfer. CRC is cleared if the receiver
                // answers with a plain NAK.
                this.Features = features;
                this.CurrentFileIndex = 0;
                // Y-Modem starts at block 0, the file info block. X-Modem starts directly with
                // data block 1.
                this.CurrentBlockNumber = (this.Features & XYModemFeatures.FileInfoBlock) != 0 ? 0 : 1;
                this.CurrentFileStream = null;
            }

            #endregion

            #region Features

            private XYModemFeatures _features;

            /// <summary>
            /// Get/set feature flags.
            /// </summary>
            internal XYModemFeatures Features
            {
                get
                {
                    return this._features;
                }

                set
                {
                    // Log.
                    this._log.LogDebug($"Features set: Setting feature flags to {value}.");

                    // Save.
                    this._features = value;
                }
            }

            #endregion

            #region Current file index

            /// <summary>
            /// Index into current file to transmit.
            /// </summary>
            private int _currentFileIndex;

            /// <summary>
            /// Get/set index of current file being transmitted.
            /// </summary>
            internal int CurrentFileIndex
            {
                get
                {
                    return this._currentFileIndex;
                }

                set
                {
                    // Log.
                    this._log.LogDebug($"CurrentFileIndex set: {value}.");

                    // Save.
                    this._currentFileIndex = value;
                }
            }

            #endregion

            #region Block number

            /// <summary>
            /// Current block number - i.e. block index + 1 corresponding to bulk size of files.
            /// </summary>
            private int _currentBlockNumber;

            /// <summary>
            /// Current block number - i.e. block index + 1 corresponding to bulk size of files.
            /// </summary>
            internal int CurrentBlockNumber
            {
                get
                {
                    return this._currentBlockNumber;
                }

                set
                {
                    // Log.
                    this._log.LogDebug($"CurrentBlockNumber set: {value}.");

                    // Save.
                    this._currentBlockNumber = value;
                }
            }

            /// <summary>
            /// Protocol block number to use with X/Y-modem - i.e. lower eight bits of block number.
            /// </summary>
            internal byte CurrentProtocolBlockNumber
            {
                get
                {
                    return (byte)(this.CurrentBlockNumber & 0xff);
                }
            }

            #endregion

            #region File stream

            /// <summary>
            /// Stream of file currently being transmitted.
            /// </summary>
            private Stream _currentFileStream;

            /// <summary>
            /// Get/set current file stream object.
            /// </summary>
            internal Stream CurrentFileStream
            {
                get
                {
                    return this._currentFileStream;
                }

                set
                {
                    // Log.
                    this._log.LogDebug($"CurrentFileStream set: {(value == null ? "null" : "non-null")}.");

                    // Save.
                    this._currentFileStream = value;
                }
            }

            #endregion

            #region File transmit info-specific properties

            /// <summary>
            /// Logger.
            /// </summary>
            private readonly ILogger _log = Ixnemex.Common.Logging.ApplicationLogging.CreateLogger("Log.ObbeNia.XYModem.XYModemDevice.FileTransmitInfo");

            /// <summary>
            /// Files to transmit if first transmitted one has been acknowledged.
            /// </summary>
            private List<FileRecord> _files;

            /// <summary>
            /// Get/set files to transmit in FIFO order.
            /// </summary>
            internal List<FileRecord> Files
            {
                get
                {
                    return this._files;
                }

                private set
                {
                    // Log.
                    this._log.LogDebug($"Files set: Setting {value?.Count.ToString() ?? "null" } files to transmit.");

                    // Save.
                    this._files = value;
                }
            }

            /// <summary>
            /// Get name of file at index, or null of index is invalid.
            /// </summary>
            internal string CurrentFileName
            {
                get
                {
                    // A null record (end-of-batch marker) yields an empty name. This empty name in
                    // the file info block is what ends the batch at the receiver.
                    return this.CurrentFileIndex < this.Files.Count ?
                        (this.Files[this.CurrentFileIndex] == null ? string.Empty : this.Files[this.CurrentFileIndex].Name) :
                        null;
                }
            }

            /// <summary>
            /// Get size of file at index, or 0 if index is invalid.
            /// </summary>
            internal long CurrentFileSize
            {
                get
                {
                    // The size is 0 for the end-of-batch marker or a past-the-end index, so
                    // MoreBlocksCurrentFile gives 0 data blocks.
                    return this.CurrentFileIndex < this.Files.Count && this.Files[this.CurrentFileIndex] != null ?
                        this.Files[this.CurrentFileIndex].Length : 0;
                }
            }

            /// <summary>
            /// Get number of bytes in file blocks.
            /// </summary>
            internal int BlockSize
            {
                get
                {
                    return FileBlock.GetMaxBlockSize(this.Features);
                }
            }

            /// <summary>
            /// Indicates if more blocks for current file exist - including file info block for protocols that support
            /// this method of file information transfer, and if not (i.e. X-Modem), this means that current position 
            /// is at EOF.
            /// </summary>
            internal bool MoreBlocksCurrentFile
            {
                get
                {
                    // This is the number of data blocks for the current file. For example, 3000
                    // bytes with 1024-byte blocks gives ceil(2.93) = 3, so blocks 0 to 3 are sent
                    // and block 4 leads to EOT. For the end-of-batch marker (size 0) only block 0
                    // is sent. In X-Modem, which starts at 1, an empty file sends no blocks at
                    // all.
                    var numFileBlocks = (int)Math.Ceiling((double)this.CurrentFileSize / (double)this.BlockSize);
                    return this.CurrentBlockNumber <= numFileBlocks;
                }
            }


            #endregion
        }  // FileTransmitInfo.

        // Timeout for transmitting.
        public int TransmitTimeoutMsec { get; set; }
        private const int SlowTransmitTimeoutMsec = 60000;
        private const int FastTransmitTimeoutMsec = 10000;

        // Record with transmit file info.
        private FileTransmitInfo _fileTransmitInfo;

        /// <summary>
        /// Event being raised as transmission progresses.
        /// </summary>
        public event EventHandler<XYModemTransmissionProgressEventArgs> TransmissionProgress;

        /// <summary>
        /// Event being raised when transmission has finished successfully. 
        /// </summary>
        public event EventHandler<XYModemTransmissionFinishedEventArgs> TransmissionFinished;

        /// <summary>
        /// Event being raised when transmission has failed.
        /// </summary>
        public event EventHandler<XYModemTransmissionFailedEventArgs> TransmissionFailed;

        /// <summary>
        /// Indicate that we want to transmit a file, and that we want to commence transmitting the file with the features specified.
        /// </summary>
        public void TransmitFileBegin(string filePath, XYModemFeatures features)
        {
            // Log.
            this.log.LogInformation($"TransmitFileBegin(filePath={filePath}, features={features}) called.");

            // Check not connected.
            if (!this.IsConnected)
            {
                // Error.
                string errorDetails = $"XYModem: Attempt to transmit file {filePath} while disconnected.";

                // Log.
                this.log.LogError($"TransmitFileBegin: {errorDetails}");

                // Error.
                throw new CommunicationException(errorDetails);
            }

            // Check not busy.
            if (this._state != State.Idle)
            {
                // Error.
                string errorDetails = $"XYModem: Attempt to transmit file {filePath} while busy.";

                // Log.
                this.log.LogError($"TransmitFileBegin: {errorDetails}");

                // Error.
                throw new CommunicationException(errorDetails);
            }

            // Create list of files to transmit - include final empty block string to indicate end-of-batch for X-Modem
            // or YModem transmit. (We are using the FileInfoBlock as a flag to indicate end-of-batch here as well).
            var paths = new List<string>(2);
            // A path that cannot be read gives no file record, and FileTransmitInfo below then
            // throws.
            paths.Add(filePath);
            // Only Y-Modem gets the extra empty path, which produces the trailing empty-name block
            // after the real file.
            if ((features & XYModemFeatures.FileInfoBlock) != 0)
            {
                this.log.LogDebug($"TransmitFileBegin: Adding empty file path to mark end of YMODEM batch transfer.");
                paths.Add(string.Empty);
            }

            // Initialize object with transmit file info.
            lock (this._stateLock)
            {
                this._fileTransmitInfo = new FileTransmitInfo(paths, features, this.FileStreamFactory);
                // The device thread picks this state up on its next loop. This method returns before
                // anything is sent.
                this.SetState(State.TxInitiating);
            }
        }

        /// <summary>
        /// Get latest event args for transfer event - transmission progress, finished or transmission failed event args.
        /// Timestamp will indicate time of latest notification.
        /// </summary>
        /// <returns>Transmission event args in case of success; null i no transmission event has been raised yet or
        /// if latest event was reception event.</returns>
        public XYModemTransmissionEventArgs GetLatestTransmissionEventArgs()
        {
            // Log.
            this.log.LogDebug($"GetLatestTransmissionEventArgs() called.");

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Latest args reception.
                if (this._latestEventArgs is XYModemTransmissionEventArgs)
                {
                    // Log.
                    this.log.LogDebug($"GetLatestTransmissionEventArgs: " +
                    $"Object is {this._latestEventArgs.EventArgTypeName} - returning as base class.");

                    // Get event args.
                    return (XYModemTransmissionEventArgs)this._latestEventArgs;
                }

                // Log.
                this.log.LogDebug($"GetLatestTransmissionEventArgs: " +
                    $"Object is {(this._latestEventArgs == null? "null" : this._latestEventArgs.EventArgTypeName)} - returning null.");

                // Return no event args - may exist or be null.
                return null;
            }
        }

        /// <summary>
        /// Get status of any ongoing transfer, or previously ongoing transfer,
        /// Out parameters are only set to values if return value of method is true.
        /// </summary>
        /// <param name="filesTransmitted">Out: Number of file already transmitted if progress (else default(int)).</param>
        /// <param name="filePaths">Out: File paths of all files to transmit.</param>
        /// <param name="bytesTransmittedCurrentFile">Out: Number of bytes transmitted for current file (if progress; else null).</param>
        /// <param name="bytesTotalCurrentFile">Out: Total number of bytes to transmit for current file (if progress; else null).</param>
        /// <param name="currentFilePath">Out: Path of file currently being transmitted.</param>
        /// <param name="errorType">Out: Final error type of transfer; Ok when finished, null while in progress.</param>
        /// <param name="errorDetail">Out: Final error details.</param>
        /// <returns>True if any status value has been set; false if no status is available.</returns>
        public bool GetTransmissionStatus(
            out int filesTransmitted, 
            out IEnumerable<string> filePaths, 
            out long? bytesTransmittedCurrentFile, 
            out long? bytesTotalCurrentFile, 
            out string currentFilePath,
            out XYModemTransmissionErrorType? errorType,
            out string errorDetail)
        {
            // Log.
            this.log.LogDebug($"GetTransmissionStatus(out ...) called.");

            // Lock event args for latest transmission event.
            lock (this._latestEventArgsLock)
            {
                // Progress?
                XYModemTransmissionProgressEventArgs latestProgress = this._latestEventArgs as XYModemTransmissionProgressEventArgs;
                if (latestProgress != null)
                {
                    // Log.
                    this.log.LogDebug($"GetTransmissionStatus: Getting progress status.");

                    // Get progress.
                    filesTransmitted = latestProgress.FilesTransmitted;
                    filePaths = latestProgress.FilePaths;
                    bytesTransmittedCurrentFile = latestProgress.BytesTransmittedCurrentFile;
                    bytesTotalCurrentFile = latestProgress.BytesTotalCurrentFile;
                    currentFilePath = latestProgress.CurrentFilePath;
                    errorType = null;
                    errorDetail = null;
                    return true;
                }

                // Finished?
                XYModemTransmissionFinishedEventArgs latestFinished = this._latestEventArgs as XYModemTransmissionFinishedEventArgs;
                if (latestFinished != null)
                {
                    // Log.
                    this.log.LogDebug($"GetTransmissionStatus: Getting finished status.");

                    // Get progress.
                    filesTransmitted = latestFinished.FilesTransmitted;
                    filePaths = latestFinished.FilePaths;
                    bytesTransmittedCurrentFile = null;
                    bytesTotalCurrentFile = null;
                    currentFilePath = null;
                    errorType = XYModemTransmissionErrorType.Ok;
                    errorDetail = "TransferOK";
                    return true;
                }

                // Failed?
                XYModemTransmissionFailedEventArgs latestFailed = this._latestEventArgs as XYModemTransmissionFailedEventArgs;
                if (latestFailed != null)
                {
                    // Log.
                    this.log.LogDebug($"GetTransmissionStatus: Getting failed status ({latestFailed.ErrorType}: {latestFailed.ErrorDetail ?? "-"}.");

                    // Get progress.
                    filesTransmitted = latestFailed.FilesTransmitted;
                    filePaths = latestFailed.FilePaths;
                    bytesTransmittedCurrentFile = null;
                    bytesTotalCurrentFile = null;
                    currentFilePath = null;
                    errorType = latestFailed.ErrorType;
                    errorDetail = latestFailed.ErrorDetail;
                    return true;
                }
            }

            // Log.
            this.log.LogDebug($"GetTransmissionStatus: No status.");

            // No data.
            filesTransmitted = 0;
            filePaths = null;
            bytesTransmittedCurrentFile = null;
            bytesTotalCurrentFile = null;
            currentFilePath = null;
            errorType = null;
            errorDetail = null;
            return false;
        }

        /// <summary>
        /// Handler for TxInitiating state.
        /// </summary>
        private void HandleState_TxInitiating()
        {
            // Log.
            this.log.LogDebug($"HandleState_TxInitiating() called.");

            // No state info?
            if (this._fileTransmitInfo == null)
            {
                // Set idle.
                this.SetState(State.Idle);

                // Exit.
                return;
            }

            // Flush input and output.
            this._master.Flush(0);

            // Continue with waiting for receiving NAK or C.
            this.SetState(State.TxAwaitingReceiver);
        }

        /// <summary>
        /// Handler for TxAwaitingReceiver state.
        /// </summary>
        private void HandleState_TxAwaitingReceiver()
        {
            // Log.
            this.log.LogDebug($"HandleState_TxAwaitingReceiver() called.");

            // No state info?
            if (this._fileTransmitInfo == null)
            {
                // Set idle.
                this.SetState(State.Idle);

                // Exit.
                return;
            }

            // Wait until other end request a file or timeout is reached.
            XYModemPacket packet = this._master.ReceivePacket(
                this._fileTransmitInfo.Features,
                this.TransmitTimeoutMsec,
                this.TransmitTimeoutMsec,
                false,
                this);

            // Cancelled? Exit now.
            if (this._cancelTransferLocally)
            {
                // Exit method.
                return;
            }

            // NAK received?
            if (packet is NotAcknowledge)
            {
                // Cast to NAK.
                NotAcknowledge nak = (NotAcknowledge)packet;
                // A 'C' is ignored when CRC was not requested. The method then returns and the
                // thread waits again for a plain NAK, with the same timeout.
                if (nak.UseCrc && !this._fileTransmitInfo.Features.HasFlag(XYModemFeatures.Crc))
                {
                    // Log.
                    this.log.LogDebug($"HandleState_TxAwaitingReceiver: Ignoring C - CRC not wanted.");

                   // Wait until other end request a file or timeout is reached.
                   return;
                }

                // Other end sent NAK instead of C to request file but we want to use C?
                if (!nak.UseCrc && this._fileTransmitInfo.Features.HasFlag(XYModemFeatures.Crc))
                {
                    // Log.
                    this.log.LogDebug($"HandleState_TxAwaitingReceiver: Receiver sending NAK (not supporting CRC) - falling back to checksum.");

                    // Indicate checksum is to be used rather than CRC.
                    this._fileTransmitInfo.Features &= ~XYModemFeatures.Crc;
                }

                // Notify progress.
                this.NotifyTransmissionProgress();

                // Transmit block with file info or first file data block.
                this.SetState(State.TxTransmittingBlocks);
                // The state loop calls the block handler next. It opens the file and sends block 0
                // or 1.
                return;
            }

            // Canceled by remote end?
            if (packet is Cancel)
            {
                // Notify failed.
                this.log.LogWarning($"HandleState_TxAwaitingReceiver: Transfer cancelled by remote end.");
                // The failure is reported before the info is cleared, so the event args still hold
                // the file paths and index.
                this.NotifyTransmissionFailed(XYModemTransmissionErrorType.CancelRemote, string.Empty);

                // Set idle.
                this.SetState(State.Idle);
                this._fileTransmitInfo = null;
                return;
            }

            // Fail on timeout or distorted packet.
            this.NotifyTransmissionFailed(XYModemTransmissionErrorType.Timeout, string.Empty);

            // Set idle.
            this.SetState(State.Idle);
            this._fileTransmitInfo = null;
        }

        /// <summary>
        /// State TX=StartTransmitBlocks indicates that we are ready to transmit blocks, but first we must open the 
        /// file stream and generate the block header - either a file-info block (YMODEM protocol) or a file data block
        /// (X/Y-modem protocol)
        /// </summary>
        private void HandleState_TxTransmittingBlocks()
        {
            // Log.
            this.log.LogDebug($"HandleState_TxTransmittingBlocks() called.");

            // No state info?
            if (this._fileTransmitInfo == null)
            {
                // Set idle.
                this.SetState(State.Idle);

                // Exit.
                return;
            }

            // Open file stream or dummy string stream if first time.
            if (this._fileTransmitInfo.CurrentFileStream == null)
            {
                // The stream is opened only once per file. A null stream means a new file, so the
                // block number is reset here too, which also serves the next file of a batch.
                try
                {
                    // Open stream - including dummy stream for end-of-batch marker.
                    if (this._fileTransmitInfo.Files[this._fileTransmitInfo.CurrentFileIndex] != null)
                    {
                        // Log.
                        this.log.LogDebug($"HandleState_TxTransmittingBlocks: Opening file {this._fileTransmitInfo.Files[this._fileTransmitInfo.CurrentFileIndex].FullName ?? "null"}.");
                        // FileMode.Open fails if the file is missing. The catch below reports this
                        // as FileReadError and returns to Idle.
                        this._fileTransmitInfo.CurrentFileStream = this.FileStreamFactory.CreateFileStream(
                            this._fileTransmitInfo.Files[this._fileTransmitInfo.CurrentFileIndex].FullName,
                            FileMode.Open,
                            FileAccess.Read);
                    }
                    else
                    {
                        // Log.
                        this.log.LogDebug($"HandleState_TxTransmittingBlocks: Opening dummy file stream for end of batch transfer mark.");

                        // Create end-of-batch dummy stream - we write empty string to filename field in file infor block.
                        this._fileTransmitInfo.CurrentFileStream = new MemoryStream();
                    }

                    // Start block numbering at 0 if we are transmitting file info block, or 1 if not.
                    this._fileTransmitInfo.CurrentBlockNumber = (this._fileTransmitInfo.Features & XYModemFeatures.FileInfoBlock) != 0 ? 0 : 1;
                }
                catch (Exception ex)
                {
                    // Log.
                    this.log.LogDebug(ex, $"HandleState_TxTransmittingBlocks: Exception.");

                    // Error.
                    Error.Instance.Report(ex);

                    // Notify failed.
                    this.NotifyTransmissionFailed(XYModemTransmissionErrorType.FileReadError, ex.Message);

                    // Set idle.
                    this.SetState(State.Idle);
                    this._fileTransmitInfo = null;

                    // Exit method.
                    return;
                }
            }

            // Create file block according to progress of transfer of current file - first data block or 
            // file-info block indicating filename and size to receiving end.
            FileBlock block = null;
            // Block numbers are 1-based for data, so the offset is (n-1)*BlockSize. For example,
            // block 3 with 1024-byte blocks starts at 2048. A NAK leaves the number unchanged, so
            // the same block is re-read and resent.
            if (this._fileTransmitInfo.MoreBlocksCurrentFile)
            {
                // More file to transmit.
                if (this._fileTransmitInfo.CurrentBlockNumber == 0)
                {
                    // Log.
                    this.log.LogDebug($"HandleState_TxTransmittingBlocks: Creating file info block.");

                    // YMODEM offer file info block, creating and transmit file info block when opening file stream.
                    block = new FileBlock(this._fileTransmitInfo.Features, this._fileTransmitInfo.CurrentFileName, this._fileTransmitInfo.CurrentFileSize);
                }
                else
                {
                    // Create block of maximum size.
                    var bytes = new byte[this._fileTransmitInfo.BlockSize];

                    // Locate position in file and read block - last block may be smaller than block size.
                    this._fileTransmitInfo.CurrentFileStream.Seek((this._fileTransmitInfo.CurrentBlockNumber - 1L) * this._fileTransmitInfo.BlockSize, SeekOrigin.Begin);
                    // A single Read is relied on to fill the block. Bytes that are not read are
                    // padded below.
                    var len = this._fileTransmitInfo.CurrentFileStream.Read(bytes, 0, this._fileTransmitInfo.BlockSize);

                    // Pad last block with padding characters.
                    for (int i = len; i < bytes.Length; i++)
                    {
                        // Padding fills the block up to BlockSize. The receiver strips this
                        // padding again using the announced size or the padding character.
                        bytes[i] = this.PaddingCharacter;
                    }

                    // Log.
                    this.log.LogDebug($"HandleState_TxTransmittingBlocks: Creating file block with {bytes.Length} bytes.");

                    // Data block will block padded to block size.
                    block = new FileBlock(this._fileTransmitInfo.CurrentProtocolBlockNumber, this._fileTransmitInfo.Features, bytes);
                }
            }
            else
            {
                // Log.
                this.log.LogDebug($"HandleState_TxTransmittingBlocks: File done - just missing EOT.");

                // EOF - initiate end-of-transmission request of file. Upon EOT accepted, continue with next file if supporting.
                this._fileTransmitInfo.CurrentFileStream.Close();
                this._fileTransmitInfo.CurrentFileStream = null;
                // The stream closes before EOT is sent. A retried EOT therefore never touches the
                // file. Y-Modem's end-of-batch block ends the transfer without an EOT.
                if (this._fileTransmitInfo.Files[this._fileTransmitInfo.CurrentFileIndex] == null && (this._fileTransmitInfo.Features & XYModemFeatures.FileInfoBlock) != 0)
                {
                    this.NotifyTransmissionFinished();
                    this.SetState(State.Idle);
                    this._fileTransmitInfo = null;
                    return;
                }
                this.SetState(State.TxEndOfTransmission);
            }

            // Transmit packet if created.
            if (block != null)
            {
                // Log.
                if (this.log.IsEnabled(LogLevel.Debug))
                {
                    this.log.LogDebug($"HandleState_TxTransmittingBlocks: Transmitting block packet {block}.");
                }
                else
                {
                    // At non-debug levels the block number is still logged at information level,
                    // which gives a trace of each block.
                    this.log.LogInformation($"HandleState_TxTransmittingBlocks: Transmitting block #{this._fileTransmitInfo.CurrentBlockNumber} " +
                        $"(packet block #{this._fileTransmitInfo.CurrentProtocolBlockNumber}).");
                }

                // Transmit block packet.
                this._master.TransmitPacket(block, this._fileTransmitInfo.Features);

                // Log.
                this.log.LogDebug($"HandleState_TxTransmittingBlocks: Awaiting response packet.");

                // Wait for ack, nak, cancel or timeout.
                var packet = this._master.ReceivePacket(this._fileTransmitInfo.Features, this.TransmitTimeoutMsec, this.TransmitTimeoutMsec, false, this);

                // Log.
                if (packet != null)
                {
                    this.log.LogDebug($"HandleState_TxTransmittingBlocks: Got {packet}.");
                }

                // Cancelled? Exit now.
                if (this._cancelTransferLocally)
                {
                    // Exit method.
                    return;
                }

                // ACK received?
                if (packet is Acknowledge)
                {
                    // Log.
                    this.log.LogDebug($"HandleState_TxTransmittingBlocks: Ready to send next block.");

                    // Move to next block.
                    this._fileTransmitInfo.CurrentBlockNumber++;

                    // Notify progress.
                    this.NotifyTransmissionProgress();

                    // Return - i.e. continue transmitting.
                    return;
                }

                // NAK received - same block will be retransmitted.
                if (packet is NotAcknowledge)
                {
                    // Log.
                    this.log.LogInformation($"HandleState_TxTransmittingBlocks: Received NAK for block #{this._fileTransmitInfo.CurrentBlockNumber} " +
                        $"(packet block #{this._fileTransmitInfo.CurrentProtocolBlockNumber}).");

                    // Exit method.
                    return;
                }

                // Canceled?
                if (packet is Cancel)
                {
                    // Notify failed.
                    this.log.LogWarning($"HandleState_TxTransmittingBlocks: Transfer cancelled by remote end.");
                    this._fileTransmitInfo.CurrentFileStream.Close();
                    this.NotifyTransmissionFailed(XYModemTransmissionErrorType.CancelRemote, string.Empty);

                    // Set idle.
                    this.SetState(State.Idle);
                    this._fileTransmitInfo = null;

                    // Exit method with error.
                    return;
                }

                // Unrecognized packet?
                if (packet != null)
                {
                    // Error.
                    this.log.LogWarning($"HandleState_TxTransmittingBlocks: Unexpected packet.");

                    // Clear input buffer completely.
                    this._master.Flush(this.ReceivePacketSuccessiveTimeoutMsec);

                    // Exit method with error.
                    return;
                }

                // Timeout.
                this.log.LogWarning($"HandleState_TxTransmittingBlocks: Timeout.");

                // Notify failed.
                this._fileTransmitInfo.CurrentFileStream.Close();
                this.NotifyTransmissionFailed(XYModemTransmissionErrorType.Timeout, string.Empty);

                // Set idle.
                this.SetState(State.Idle);
                this._fileTransmitInfo = null;
            }
        }

        /// <summary>
        /// Handler for state TxEndOfTransmission.
        /// </summary>
        private void HandleState_TxEndOfTransmission()
        {
            // Log.
            this.log.LogDebug($"HandleState_TxEndOfTransmission() called.");

            // No state info?
            if (this._fileTransmitInfo == null)
            {
                // Set idle.
                this.SetState(State.Idle);

                // Exit.
                return;
            }

            // Transmit EOT and wait for ACK.
            var eot = new EndOfTransmission();
            this.log.LogDebug($"HandleState_TxEndOfTransmission: Transmitting {eot}.");
            this._master.TransmitPacket(eot, this._fileTransmitInfo.Features);

            // Wait for ack, nak, cancel or timeout.
            this.log.LogDebug($"HandleState_TxEndOfTransmission: Awaiting response packet.");
            // This is the same long TransmitTimeoutMsec for both the first and successive bytes of
            // the reply.
            var packet = this._master.ReceivePacket(this._fileTransmitInfo.Features, this.TransmitTimeoutMsec, this.TransmitTimeoutMsec, false, this);

            // Log.
            if (packet != null)
            {
                this.log.LogDebug($"HandleState_TxEndOfTransmission: Got {packet}.");
            }

            // Cancelled? Exit now.
            if (this._cancelTransferLocally)
            {
                // Exit method.
                return;
            }

            // ACK received?
            if (packet is Acknowledge)
            {
                // Increment file index.
                this._fileTransmitInfo.CurrentFileIndex++;

                // All files transmitted?
                if (this._fileTransmitInfo.CurrentFileIndex >= this._fileTransmitInfo.Files.Count)
                {
                    // Log.
                    this.log.LogDebug($"HandleState_TxEndOfTransmission: File done - all files transmitted.");

                    // Notify complete only when no more files to transmit.
                    this.NotifyTransmissionFinished();

                    // Set idle.
                    this.SetState(State.Idle);
                    this._fileTransmitInfo = null;
                }
                else
                {
                    // Log.
                    this.log.LogDebug($"HandleState_TxEndOfTransmission: File done - continue with next file.");

                    // Notify progress.
                    this.NotifyTransmissionProgress();

                    // Continue with next file - start with block #0.
                    this.SetState(State.TxTransmittingBlocks);
                }

                // All done.
                return;
            }

            // Canceled?
            if (packet is Cancel)
            {
                // Notify failed.
                this.log.LogWarning($"HandleState_TxEndOfTransmission: Transfer cancelled by remote end.");
                this.NotifyTransmissionFailed(XYModemTransmissionErrorType.CancelRemote, string.Empty);

                // Set idle.
                this.SetState(State.Idle);
                this._fileTransmitInfo = null;

                // Exit method with error.
                return;
            }

            // Nak - retransmit EOT.
            if (packet is NotAcknowledge)
            {
                // Log.
                this.log.LogWarning($"HandleState_TxEndOfTransmission: Nak.");
                // The EOT is sent again on the next loop because the state stays
                // TxEndOfTransmission.
                return;
            }

            // Unrecognized packet?
            if (packet != null)
            {
                // Error.
                this.log.LogWarning($"HandleState_TxEndOfTransmission: unexpected packet.");
                // An unexpected packet also leaves the state unchanged, so the EOT is sent again.
                return;
            }

            // Timeout.
            this.log.LogWarning($"HandleState_TxEndOfTransmission: Timeout.");

            // Notify failed.
            this.NotifyTransmissionFailed(XYModemTransmissionErrorType.Timeout, string.Empty);

            // Set idle.
            this.SetState(State.Idle);
            this._fileTransmitInfo = null;
        }

        /// <summary>
        /// Get paths of files the current file transfer.
        /// </summary>
        /// <returns>Enumerable list of file paths, perhaps of length 0 if no transfer is ongoing.</returns>
        private IEnumerable<string> GetTransmitFilePaths()
        {
            // Log.
            this.log.LogDebug($"GetTransmitFilePaths() called.");

            // Create list of transmit file paths.
            var paths = new List<string>(this._fileTransmitInfo.Files.Count);
            foreach (var file in this._fileTransmitInfo.Files)
            {
                // Check for null in case of end-of-batch transmission.
                if (file != null)
                {
                    paths.Add(file.FullName);
                }
            }

            // Return list of paths.
            return paths;
        }

        /// <summary>
        /// Notify progress in file transmission.
        /// </summary>
        private void NotifyTransmissionProgress()
        {
            // Log.
            this.log.LogDebug($"NotifyTransmissionProgress() called.");

            // Create event args with transmission progress for latest transmission event.
            XYModemTransmissionProgressEventArgs eventArgs = null;
            if (this._fileTransmitInfo != null)
            {
                // The index can equal the list length after the last ACK, so this guard avoids
                // reading past the end.
                var currentFile = this._fileTransmitInfo.CurrentFileIndex < this._fileTransmitInfo.Files.Count ? this._fileTransmitInfo.Files[this._fileTransmitInfo.CurrentFileIndex] : null;
                // The byte count is the number of acknowledged data blocks times the block size,
                // capped at the file size. For example, CurrentBlockNumber 4 with 1024-byte blocks
                // on a 3000-byte file gives min(3072, 3000) = 3000.
                eventArgs = new XYModemTransmissionProgressEventArgs(
                    this._fileTransmitInfo.CurrentFileIndex,
                    this.GetTransmitFilePaths().Where(x => !string.IsNullOrWhiteSpace(x)),
                    Math.Min((long)(this._fileTransmitInfo.CurrentBlockNumber > 0 ? this._fileTransmitInfo.CurrentBlockNumber - 1 : 0) * this._fileTransmitInfo.BlockSize,  this._fileTransmitInfo.CurrentFileSize),
                    this._fileTransmitInfo.CurrentFileSize,
                    currentFile != null ? currentFile.FullName : string.Empty);
            }

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Log.
                if (this.log.IsEnabled(LogLevel.Debug))
                {
                    if (eventArgs != null)
                    {
                        this.log.LogDebug(
                            $"NotifyTransmissionProgress: " +
                            $"filesTransmitted={eventArgs.FilesTransmitted}, " +
                            $"filePaths={eventArgs.FilePaths.Count()}, " +
                            $"bytesTransmittedCurrentFile{eventArgs.BytesTransmittedCurrentFile}, " +
                            $"bytesTotalCurrentFile={eventArgs.BytesTotalCurrentFile}, " +
                            $"currentFilePath={eventArgs.CurrentFilePath ?? "null"}.");
                    }
                    else
                    {
                        this.log.LogDebug($"NotifyTransmissionProgress: No data.");
                    }
                }

                // Remember event args for external polling with GetLatestTransmissionEventArgs().
                this._latestEventArgs = eventArgs;
            }

            // Raise event on another thread in case delegate takes long time to exeucte.
            Task.Run(
                () =>
                {
                    // This is raised even when eventArgs is null, so handlers must accept null
                    // args.
                    this.TransmissionProgress?.Invoke(this, eventArgs);
                });
        }

        /// <summary>
        /// Notify transmission finished.
        /// </summary>
        private void NotifyTransmissionFinished()
        {
            // Log.
            this.log.LogDebug($"NotifyTransmissionFinished() called.");

            // Create event args with transmission finished for latest transmission event.
            var eventArgs = this._fileTransmitInfo != null ?
                new XYModemTransmissionFinishedEventArgs(
                    this._fileTransmitInfo.CurrentFileIndex,
                    this.GetTransmitFilePaths().Where(x => !string.IsNullOrWhiteSpace(x))) : null;

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Log.
                if (eventArgs != null)
                {
                    this.log.LogDebug(
                        $"NotifyTransmissionFinished: " +
                        $"filesTransmitted={eventArgs.FilesTransmitted}, " +
                        $"filePaths={eventArgs.FilePaths.Count()}.");
                }
                else
                {
                    this.log.LogDebug($"NotifyTransmissionFinished: No data.");
                }

                // Remember event args for external polling with GetLatestTransmissionEventArgs().
                this._latestEventArgs = eventArgs;
            }

            // Raise event on another thread in case delegate takes long time to exeucte.
            Task.Run(
                () =>
                {
                    this.TransmissionFinished?.Invoke(this, eventArgs);
                });
        }

        /// <summary>
        /// Notify transmission failed.
        /// </summary>
        /// <param name="errorType">Type of error.</param>
        /// <param name="errorDetail">Details of error.</param>
        private void NotifyTransmissionFailed(XYModemTransmissionErrorType errorType, string errorDetail)
        {
            // Log.
            this.log.LogDebug($"NotifyTransmissionFailed() called.");

            // Create event args with transmission failed for latest transmission event.
            var eventArgs = this._fileTransmitInfo != null ?
                new XYModemTransmissionFailedEventArgs(
                    this._fileTransmitInfo.CurrentFileIndex,
                    this.GetTransmitFilePaths(),
                    errorType,
                    errorDetail) : null;

            // Lock event args.
            lock (this._latestEventArgsLock)
            {
                // Log.
                if (eventArgs != null)
                {
                    this.log.LogDebug(
                        $"NotifyTransmissionFailed: " +
                        $"filesTransmitted={eventArgs.FilesTransmitted}, " +
                        $"filePaths={eventArgs.FilePaths.Count()}, " +
                        $"errorType={eventArgs.ErrorType}, " +
                        $"errorDetail={eventArgs.ErrorDetail ?? "null"}.");
                }
                else
                {
                    this.log.LogDebug($"NotifyTransmissionFailed: No data.");
                }

                // Remember event args for external polling with GetLatestTransmissionEventArgs().
                this._latestEventArgs = eventArgs;
            }

            // Raise event on another thread in case delegate takes long time to exeucte.
            Task.Run(
                () =>
                {
                    this.TransmissionFailed?.Invoke(this, eventArgs);
                });
        }

        #endregion
    }
}
