/*
 * Connects to one slave at a fixed address through a shared LeProtMaster and exposes its
 * parameters as cached values. Connect retries a keepalive, switching to a fallback baud rate if
 * one exists, then reads the software-id string and parses it into the device name and the
 * soft-feature flags. Those flags, together with CompatibilityMode, set the telegram sizes that
 * every later read and file transfer uses. Parameter definitions come from a local XML file or,
 * failing that, from an Upload1 or Upload2 exchange, and are then kept in Parameters. A background
 * device thread then polls the parameter groups in turn into _cache, and ReadValues fills any gaps
 * on demand. File and data-log transfers go to the master with caching polling paused for their
 * duration.
 */
using ObbeNia.Behavior.ParameterUpdateStrategies;
using ObbeNia.IO;
using ObbeNia.Utilities;
using Ixnemex.Core.Data;
using Ixnemex.Device;
using Ixnemex.Device.LeProt;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;
using Ixnemex.Common.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace ObbeNia.LeProt
{
    /// <summary>
    /// One instance serves one bus address. Parameters, _softFeatures, Name and CompatibilityMode
    /// are all filled in by Connect, so reads, writes and transfers depend on a completed Connect.
    /// </summary>
    public sealed class LeProtDevice : Device, INotifyPropertyChanged, ILeProtDevice
    {
        /// <summary>
        /// Total time Connect keeps retrying before it throws; when the master has a fallback baud
        /// rate, the first half is spent at the normal rate.
        /// </summary>
        private const int DefaultConnectTimeOutMs = 30000;
        /// <summary>
        /// Default and bounds for TransmitRetries, which is passed to every master call that takes
        /// a retry count.
        /// </summary>
        private const int DefaultTransmitRetries = 3;
        private const int MinTransmitRetries = 0;
        private const int MaxTransmitRetries = 8;

        /// <summary>
        /// Every telegram goes through this master, and its PropertyChanged events are re-raised
        /// from this device.
        /// </summary>
        private readonly LeProtMaster _leProtMaster;
        /// <summary>
        /// Holds the last decoded value per parameter. Connect and Disconnect clear it, a write
        /// removes the written entry, and a failed poll removes the whole failed group so stale
        /// values are not served.
        /// </summary>
        private readonly ValueCache<LeProtParameterValue> _cache;        
        private readonly ILogger _log = ApplicationLogging.CreateLogger("Log.ObbeNia.LeProt.LeProtDevice");

        // Prefix for file operations.
        private static string _prefix = "file:";

        /// <summary>
        /// LeProtCompatibilityMode
        /// </summary>
        public LeProtCompatibilityMode CompatibilityMode { get; set; }

        /// <summary>
        /// Whether to allow for doublets in the parameter list
        /// </summary>
        public bool AllowParameterDouplets { get; set; }
        /// <summary>
        /// IsConnected
        /// </summary>
        public override bool IsConnected => !string.IsNullOrEmpty(Information);

        /// <summary>
        /// Number of attempts at transmitting a telegram if a negative response or corrupted response is received.
        /// </summary>
        public int TransmitRetries
        {
            get
            {
                return _transmitRetries;
            }
            set
            {
                // Values outside 0 to 8 throw and leave the previous count in place; for example,
                // 9 is rejected while 0 and 8 are accepted.
                if (value < MinTransmitRetries || value > MaxTransmitRetries)
                    throw new ArgumentOutOfRangeException($"{nameof(TransmitRetries)} must be in the range {MinTransmitRetries} to {MaxTransmitRetries}.");

                _transmitRetries = value;
            }
        }

        private int _transmitRetries = DefaultTransmitRetries;

        /// <summary>
        /// Written only by ParseInformation from the "20=" entry of the software-id string. If a
        /// connect reports no such entry, the value from an earlier connect remains.
        /// </summary>
        private IxnemexInfoDefs.SoftFeatures _softFeatures;

        /// <summary>
        /// These private checks decide what Connect, DecodeFlags and the buffer-size properties do,
        /// so they give meaningful answers only after ParseInformation has run.
        /// </summary>
        private bool SupportsAccessLevel => _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.AccessLevel);

        private bool SupportsBaudrateSwitching => _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.BaudrateSwitch);

        private bool SupportsFullBuffer => _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.FullBuffer);

        private bool SupportsStatics => _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.Statics);

        private bool SupportsUpload2 => _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.Upload2);

        /// <summary>
        /// Flag for file upload support
        /// </summary>
        public bool SupportsFileUpload
        {
            get
            {
                // The public file-support flags gate the file methods below, which throw
                // CommunicationException when the matching flag is not set.
                return _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.FileUpload);
            }
        }

        /// <summary>
        /// Flag for file download support
        /// </summary>
        public bool SupportsFileDownload
        {
            get
            {
                return _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.FileDownload);
            }
        }

        /// <summary>
        /// Flag for file delete support
        /// </summary>
        public bool SupportsFileDelete
        {
            get
            {
                return _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.FileDelete);
            }
        }

        /// <summary>
        /// Flag for file list support
        /// </summary>
        public bool SupportsFileList
        {
            get
            {
                return _softFeatures.HasFlag(IxnemexInfoDefs.SoftFeatures.FileList);
            }
        }

        /// <summary>
        /// SerialPortName
        /// </summary>
        public string SerialPortName
        {
            get
            {
                // The constructor always stores a master, so the null branch applies only if the
                // field is somehow unset.
                if (_leProtMaster != null)
                    return _leProtMaster.SerialPortName;
                else
                    return null;
            }
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Information
        /// </summary>
        public string Information { get; private set; }

        /// <summary>
        /// DataFileName
        /// </summary>
        public string DataFileName => FileUtility.Combine(Folder.Data, $"{FixFilename(Name)}.xml");

        /// <summary>
        /// SnapshotFileName
        /// </summary>
        public string SnapshotFileName => FileUtility.Combine(Folder.Snapshots, $"{FixFilename(Name)}.csv");

        /// <summary>
        /// Parameters
        /// </summary>
        public Dictionary<string, LeProtParameterInfo> Parameters { get; private set; }

        /// <summary>
        /// ValueInfoList
        /// </summary>
        public override IEnumerable<ValueInfo> ValueInfoList => Parameters.Values;

        /// <summary>
        /// Number of bytes to get with "GetRaw".
        /// </summary>
        private int NumberDataOfBytes
        {
            get
            {
                // Sets how many data bytes one GetRaw reply may carry, and so also the size limit
                // of each read group. CsvhBufferBug and Cim5SmallBuffer use fixed sizes. Custom
                // uses the length configured on the master.
                switch (CompatibilityMode)
                {
                    case LeProtCompatibilityMode.CsvhBufferBug:
                        return 240;
                    case LeProtCompatibilityMode.Cim5SmallBuffer:
                        return 70;
                    case LeProtCompatibilityMode.Custom:
                        return _leProtMaster.CustomFumoLength;
                    default:
                        // In the other modes, the device's extended length is used when the
                        // feature flags report full extended support; otherwise the standard FUMO
                        // data length applies.
                        return IxnemexInfoDefs.ExtendedLengthFullSupport(_softFeatures) ?
                            IxnemexInfoDefs.ExtendedLengthSupported(_softFeatures) : FumoProtocol.FumogramDataBytes;
                }
            }
        }

        /// <summary>
        /// NumberOfRequestParameters
        /// </summary>
        private int NumberOfRequestParameters
        {
            get
            {
                // Outside the two fixed modes the count follows the data length. For example, a
                // Custom length of 128 gives 128 / 2 - 1 = 63 parameters per request.
                switch (CompatibilityMode)
                {
                    case LeProtCompatibilityMode.CsvhBufferBug:
                        return 120;
                    case LeProtCompatibilityMode.Cim5SmallBuffer:
                        return 24;
                    default:
                        // The GetRaw command can only use the lenghts of the FUMO. - NumberDataOfBytes minus 2 bytes for the parameter index, which is needed for GetRaw 
                        return NumberDataOfBytes / 2 - 1;
                }
            }
        }

        /// <summary>
        /// Number of bytes in a FileInfo reply.
        /// </summary>
        public int NumberFileTransferOfBytes
        {
            get
            {
                // Length of buffer minus 1 byte of the protocol ID minus 2 bytes of the request.
                switch (CompatibilityMode)
                {
                    // With Custom length 128 this returns 124. In Cim5SmallBuffer mode it returns
                    // 70 - 4 = 66, and in CsvhBufferBug mode it returns 240 - 4 = 236.
                    case LeProtCompatibilityMode.LeProtExtLength: return IxnemexInfoDefs.ExtendedLengthSupported(_softFeatures) + FumoProtocol.FumogramDataBytes - 4;
                    case LeProtCompatibilityMode.Custom: return _leProtMaster.CustomFumoLength - 4;
                    default: return NumberDataOfBytes - 4;
                }
            }
        }

        /// <summary>
        /// LeProtDevice constructor
        /// </summary>
        internal LeProtDevice(int address, LeProtMaster leProtMaster)
            : base(new UpdateOnChangedStrategy<LeProtParameterValue>())
        {

            // Address is assigned before the range check, so an invalid address still throws
            // before the master subscription is made.
            Address = address;
            // Ids are looked up without regard to case, so "Pump.Speed" and "pump.speed" refer to
            // the same entry.
            Parameters = new Dictionary<string, LeProtParameterInfo>(StringComparer.OrdinalIgnoreCase);
            CachingIntervalMs = DefaultCachingIntervalMs;
            ConnectTimeOutMs = DefaultConnectTimeOutMs;
            CompatibilityMode = LeProtCompatibilityMode.None;

            // Valid slave addresses are 0 to 63, so 64 or -1 throws CommunicationException.
            if (Address < 0 || Address > 63)
                throw new CommunicationException("Invalid slave address (0 - 63)");

            _leProtMaster = leProtMaster;
            _cache = new ValueCache<LeProtParameterValue>();
            // From here on, master property changes are forwarded through
            // LeProtMasterPropertyChanged.
            _leProtMaster.PropertyChanged += LeProtMasterPropertyChanged;
        }

        /// <summary>
        /// LeProtMasterPropertyChanged
        /// </summary>
        private void LeProtMasterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raises the master's property name unchanged, so listeners of the device see, for
            // example, a SerialPortName change.
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Connect
        /// </summary>
        public override void Connect(CancellationToken token, IProgress<int> progress, Device.DeviceInformationCheckCallback deviceInformationCheckCallback)
        {
            // Each Connect starts from an empty parameter set and cache, so definitions from a
            // previous device never mix with the new ones.
            _responseTimeoutCount = 0;

            int timeOut;
            bool useFallback = false;

            Parameters.Clear();
            _cache.Clear();

            // Every connect starts at the default baud rate. The compatibility mode that follows
            // is provisional: Custom if the master has a configured length, otherwise
            // Cim5SmallBuffer until the device's features are known.
            _leProtMaster.ChangeToDefaultBaudRate();

            // Decide if we should use the small safe FUMO length. This will be overwritten with LeProtExtLength if KA tells us so.
            CompatibilityMode = _leProtMaster.CustomFumoLength == -1 ?
                LeProtCompatibilityMode.Cim5SmallBuffer : LeProtCompatibilityMode.Custom;

            _log.LogDebug("Connect: Trying to connect...");

            var started = DateTime.Now;
            // Cancellation ends this loop without throwing, and the checks that follow then skip
            // the rest of Connect.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Send keepalive.
                    KeepAlive();
                    _log.LogDebug("Connect: OK, keep alive sent.");
                    break;
                }
                catch
                {
                }

                // With the default 30000 ms and a fallback rate available, the first rate is tried
                // for 15000 ms. Without a fallback, the full 30000 ms is used before throwing.
                timeOut = _leProtMaster.SupportsFallbackBaudRate() ? ConnectTimeOutMs / 2 : ConnectTimeOutMs;

                // Once the first-rate window has passed, useFallback becomes true and stays true
                // for the remaining iterations.
                if ((DateTime.Now - started).TotalMilliseconds >= timeOut)
                {
                    var error = $"Unable to connect to device (address '{Address}')";
                    if (_leProtMaster.SupportsFallbackBaudRate())
                    {
                        useFallback = true;
                    }
                    else
                    {
                        _log.LogError(error);
                        ObbeNia.Error.Instance.Report(error, Environment.StackTrace);
                        throw new CommunicationException(error);
                    }
                }

                // Each fallback iteration switches the master to the fallback rate and sends a
                // keepalive; a success leaves the loop through break.
                if (useFallback)
                {
                    _leProtMaster.ChangeToFallbackBaudRate();
                    try
                    {
                        KeepAlive();
                        _log.LogDebug("Connect: OK, keep alive sent.");
                        break;
                    }
                    catch
                    {
                        // The fallback attempt gives up only when the full ConnectTimeOutMs,
                        // counted from the start of Connect, has passed. For example, at 31000 ms
                        // elapsed with a 30000 ms limit it throws.
                        if ((DateTime.Now - started).TotalMilliseconds >= ConnectTimeOutMs)
                        {
                            var error = $"Unable to connect to device (address '{Address}')";
                            _log.LogError(error);
                            ObbeNia.Error.Instance.Report(error, Environment.StackTrace);
                            throw new CommunicationException(error);
                        }
                    }
                }

                // Wait before trying again.
                if (!token.IsCancellationRequested)
                    Thread.Sleep(1000);
            }

            // Runs only after a keepalive succeeded. The software-id string stored in Information
            // also makes IsConnected true.
            if (!token.IsCancellationRequested)
            {
                // Getting device information.
                Information = this._leProtMaster.GetSwIdAsync((byte)Address, this.TransmitRetries).GetAwaiter().GetResult();

                // A rejecting callback aborts Connect with UnsupportedHardwareException before any
                // feature parsing or baud change takes place.
                if (deviceInformationCheckCallback != null)
                {
                    var result = deviceInformationCheckCallback(Information);
                    if (!result.Success)
                        throw new UnsupportedHardwareException("Device information check failed.", result.ExpectedIdentifier, result.FoundIdentifier);
                }

                // Must come before the Supports checks below, since it fills Name and
                // _softFeatures. DataFileName also depends on Name.
                ParseInformation();

                // Change baudrate if possible.
                if (SupportsBaudrateSwitching)
                    _leProtMaster.ChangeToMaximumBaudRate((byte)Address, TransmitRetries);

                // Set the correct FUMO. Only overwrite if a FUMO is not explitly set. 
                if (CompatibilityMode != LeProtCompatibilityMode.Custom)
                {
                    // An explicitly configured Custom length is kept. Otherwise master-reported
                    // extended-length support wins, then full-buffer support, and the small-buffer
                    // mode is the last choice.
                    if(_leProtMaster.LeProtExtendedLengthSuppoort)
                    {
                        CompatibilityMode = LeProtCompatibilityMode.LeProtExtLength;
                    }
                    else
                    { 
                        CompatibilityMode = SupportsFullBuffer ? LeProtCompatibilityMode.None : LeProtCompatibilityMode.Cim5SmallBuffer;
                    }
                }

                // Get the parmeter information.
                var parameters = LoadParametersFromFile(DataFileName);

                // A missing file, an empty file, or a corrupt file that LoadParametersFromFile has
                // just deleted all lead to reading the definitions from the device.
                if (parameters == null || parameters.Length == 0)
                {
                    if (!token.IsCancellationRequested)
                    {
                        var complete = false;
                        // Upload2 reports whether its listing is complete. Upload1 is treated as
                        // always complete.
                        if (SupportsUpload2)
                        {
                            _log.LogDebug("Connect: Getting parameter defs from device (upload2).");
                            (complete, parameters) = GetParametersViaUpload2(progress, token);
                        }
                        else
                        {
                            _log.LogDebug("Connect: Getting parameter defs from device (upload1).");
                            parameters = GetParametersViaUpload1(progress, token);
                            complete = true;
                        }

                        // Only a complete, uncancelled upload is saved, so a partial listing is
                        // never cached on disk. A save error is logged, and Connect still
                        // continues.
                        if (!token.IsCancellationRequested && complete)
                        {
                            _log.LogDebug("Connect: Saving parameter defs in " + DataFileName + " .");
                            try
                            {
                                ParameterFile.Save(DataFileName, Information, parameters);
                            }
                            catch (Exception ex)
                            {
                                _log.LogError("Connect: Could not save parameter defs in " + DataFileName + " . " + ex.Message);
                            }
                        }
                    }
                }
                else
                {
                    _log.LogDebug("Connect: OK, already got parameter defs in " + DataFileName + " .");
                }

                if (!token.IsCancellationRequested)
                {
                    // Indexer assignment means a later definition with the same id
                    // (case-insensitive) replaces an earlier one. A null result leaves Parameters
                    // empty, which is logged.
                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            Parameters[parameter.Id] = parameter;
                        }
                    }
                    else
                    {
                        _log.LogError("Connect: Could not get parameter defs.");
                    }
                }

                // Get application features file if it exist. 
                if (!token.IsCancellationRequested)
                {
                    // ApplicationFeatures is first reset to an empty set, so it keeps that empty
                    // set if the file is missing or empty or both attempts fail.
                    if (SupportsFileDownload)
                    {
                        using (var stream = new MemoryStream())
                        {
                            this.ApplicationFeatures = new ObbeNia.ApplicationFeatures.DeviceApplicationFeatures(null);

                            var tryCount = 1;
                            // tryCount runs 1 and 2, so at most two download attempts are made;
                            // DownloadFile reports failures as a result, not an exception.
                            while (tryCount < 3)
                            {
                                if (!token.IsCancellationRequested)
                                {
                                    var result = DownloadFile("AppFeat", stream, null, token);

                                    if (result.Status == LeProtResultStatus.Ok)
                                    {
                                        if (stream.Length > 0)
                                        {
                                            stream.Seek(0, SeekOrigin.Begin);
                                            this.ApplicationFeatures = ObbeNia.ApplicationFeatures.Protobuf.ApplicationFeaturesProtobufLoader.Load(stream);
                                        }

                                        // Any Ok result ends the retries, including an empty
                                        // stream, which leaves the default features in place.
                                        break; // Exit while loop as soon as any result is recieved.
                                    }
                                }

                                tryCount++;
                            }
                        }
                    }
                }

                // Get production information if it exist. 
                if (!token.IsCancellationRequested)
                {
                    // ProductInformation is likewise reset to a fresh default object first and
                    // keeps it unless a non-empty file parses.
                    if (SupportsFileDownload && SupportsFileList)
                    {
                        using (var stream = new MemoryStream())
                        {
                            ProductInformation = new Ixnemex.Device.ProductInformation();

                            var tryCount = 1;
                            while (tryCount < 3)
                            {
                                if (!token.IsCancellationRequested)
                                {
                                    var result = DownloadFile(_prefix + "/ProductInformation.json", stream, null, token);

                                    if (result.Status == LeProtResultStatus.Ok)
                                    {
                                        if (stream.Length > 0)
                                        {
                                            // The JSON is decoded as ASCII. A parse error is only
                                            // logged and keeps the default object.
                                            var json = Encoding.ASCII.GetString(stream.ToArray());

                                            try
                                            {
                                                var jsonObject = JObject.Parse(json);
                                                ProductInformation = jsonObject.ToObject<Ixnemex.Device.ProductInformation>();
                                            }
                                            catch (Exception ex)
                                            {
                                                _log.LogError("Could not parse ProductInformation.json" + ex.Message);
                                            }
                                        }

                                        break; // Exit while loop as soon as any result is recieved.
                                    }
                                }

                                tryCount++;
                            }
                        }
                    }
                }

                if (!token.IsCancellationRequested)
                {
                    _log.LogDebug("Connect: Starting device thread.");
                    // Polling starts only after Parameters is filled, because the device thread
                    // splits Parameters into its read groups once, at start.
                    StartDeviceThread();
                }
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or fails to load. A file that fails to load is
        /// also deleted, so the next Connect reads the definitions from the device instead.
        /// </summary>
        public LeProtParameterInfo[] LoadParametersFromFile(string parameterFileName)
        {
            LeProtParameterInfo[] parameters = null;

            if (FileUtility.Exist(parameterFileName))
            {
                parameters = ParameterFile.Load(parameterFileName);

                if (parameters == null)
                {
                    // Parameter file is corrupt, delete it.
                    FileUtility.Delete(parameterFileName);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public override void Disconnect()
        {
            // The thread is stopped before Parameters and the cache are cleared, and setting
            // Information to empty makes IsConnected false.
            _log.LogInformation("Disconnect.");
            StopDeviceThread();
            Parameters.Clear();
            _cache.Clear();
            Information = string.Empty;
        }

        /// <summary>
        /// Find the value info object for a parameter.
        /// </summary>
        public override ValueInfo FindValueInfo(string name)
        {
            // Unknown ids, matched without regard to case, are logged and thrown as
            // CommunicationException rather than returning null.
            if (!Parameters.TryGetValue(name, out var parameterInfo) || parameterInfo is null)
            {
                _log.LogError("FindValueInfo: Unknown parameter " + name + ".");
                throw new CommunicationException("Unknown parameter " + name);
            }

            return parameterInfo;
        }

        /// <summary>
        /// Matches ids case-insensitively through the dictionary comparer and, unlike
        /// FindValueInfo, never throws.
        /// </summary>
        public override bool CheckValueInfoExist(string id)
        {
            return this.Parameters.ContainsKey(id);
        }

        /// <summary>
        /// ResendUpdateValue
        /// </summary>
        public override void ResendValueUpdates()
        {
            // Re-announces only values currently in the cache; parameters that have not yet been
            // read are not included.
            var values = _cache.Get(Parameters.Values);
            RaiseResendUpdateEvent(values);
        }

        /// <summary>
        /// KeepAlive ping
        /// </summary>
        public void KeepAlive()
        {
            // Blocks on the async call. A failure propagates, which is what the retry loop in
            // Connect catches.
            _leProtMaster.KeepAliveAsync((byte)Address, TransmitRetries).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Read parameter(s).
        /// </summary>
        /// <param name="valueInfos">Parameters to read.</param>
        /// <param name="forceRead">If true all parameters are read otherwise only values which are not yet read are read.</param>
        /// <param name="progress">ProgressCallback</param>
        /// <returns>Array of Value's</returns>
        public override Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress = null)
        {
            _log.LogDebug("ReadValues called.");
            // Create list of parameters to read:
            List<ValueInfo> parameters = new List<ValueInfo>();
            // The input is enumerated only once, since it is reused below to build the result.
            var valueInfoList = valueInfos as IList<ValueInfo> ?? valueInfos.ToList();
            if (IsCaching && !forceRead)
            {
                // With caching active and no forced read, only parameters missing from the cache
                // are requested; a null entry is logged, added, and later dropped by
                // SplitToReadRequests.
                foreach (var valueInfo in valueInfoList.Where(valueInfo => !_cache.Exists(valueInfo)))
                {
                    if (valueInfo == null)
                    {
                        _log.LogError("ReadValues: valueInfo was null.");
                    }
                    else
                    {
                        _log.LogDebug("ReadValues: " + (valueInfo.Id != null ? valueInfo.Id : "null") + " not found in cache - to be updated.");
                    }
                    parameters.Add(valueInfo);
                }
            }
            else
            {
                parameters.AddRange(valueInfoList);
            }

            // Requests are grouped to fit one GetRaw reply each, which by default also bounds the
            // number of parameters per request.
            var requests = SplitToReadRequests(parameters.ToArray());

            for (var i = 0; i < requests.Count; i++)
            {
                try
                {
                    UpdateParameters(requests[i]);
                }
                catch (TimeoutException)
                {
                    // A timeout stops all remaining groups. The timeout event is raised, and the
                    // result below then holds whatever the cache contains.
                    _log.LogWarning("ReadValues: UpdateParameters timed out on request index {0} (first item is {1}, count {2}).", i,
                        requests[i] == null ? "(no request)" : !(requests[i].Any()) ? "(empty request)" : requests[i][0] == null ? "null" : requests[i][0].Id ?? "(no id)",
                        requests[i] != null ? requests[i].Count().ToString() : "(no request)");
                    OnResponseTimeout(new ResponseTimeoutEventArgs(Address));
                    break;
                }
                if (progress != null)
                {
                    // Reports the share of groups done before this one. For example, with 4 groups
                    // the reports are 0, 25, 50 and 75, never 100.
                    progress.Report((int)(i * (100.0 / requests.Count)));
                }
            }

            // Results always come from the cache, so values read earlier by the device thread are
            // returned alongside new ones.
            return _cache.Get(valueInfoList);
        }

        /// <summary>
        /// Write parameter(s).
        /// If a Value for a parameter is a enum use the underlying data type of the enum when writing.
        /// </summary>
        /// <param name="values">Parameters to write.</param>
        public override void WriteValues(Value[] values, IProgress<int> progress)
        {
            for (var i = 0; i < values.Length; i++)
            {
                _log.LogInformation($"Writing {values[i].Information.Id} = {values[i].Content}");
                // Only LeProtParameterValue entries are written. Other value types are logged and
                // otherwise skipped.
                if (values[i] is LeProtParameterValue val)
                {
                    var parameter = val.Information as LeProtParameterInfo;
                    // The value is encoded into the device's raw bytes, and an empty encoding is
                    // rejected in WriteParameterAsBytes.
                    var valueBytes = val.Encode();

                    WriteParameterAsBytes(parameter, valueBytes);
                }

                if (progress != null)
                {
                    progress.Report((int)(i * (100.0 / values.Length)));
                }
            }
        }

        /// <summary>
        /// Write a parameter specified by its rawtype
        /// </summary>
        /// <param name="parameter">Paramter to be edited on the device</param>
        /// <param name="value">Rawtype value to be written</param>
        public void WriteParameterAsBytes(LeProtParameterInfo parameter, byte[] value)
        {
            // A null or zero-length payload throws before anything is sent.
            if (value == null || value.Length == 0)
                throw new CommunicationException("Unable to convert value before writing.");
            _leProtMaster.SetParAsync((byte)Address, parameter.Index, (byte)parameter.DataType, value, TransmitRetries).GetAwaiter().GetResult();
            // The written entry is dropped from the cache, so the next read fetches the value from
            // the device instead of returning the pre-write value.
            _cache.Remove(parameter);

            // With ReadAfterWrite set, the value is read back at once with a forced read, so the
            // cache holds the device's actual stored value.
            if (ReadAfterWrite)
                this.ReadValue(parameter, true);
        }

        /// <summary>
        /// Download the data log from the connected device.
        /// </summary>
        public void DownloadDataLog(string filename, CancellationToken token, bool includeStandardHeader = true)
        {
            // The data-log overloads all funnel into the stream-based version at the end; these
            // first ones only supply a null progress or the default log spec.
            DownloadDataLog(filename, null, token, includeStandardHeader);
        }

        /// <summary>
        /// Download the data log from the connected device.
        /// </summary>
        public void DownloadDataLog(string filename, CancellationToken token, GenericLogSpec logSpec, bool includeStandardHeader = true)
        {
            DownloadDataLog(filename, null, token, logSpec, includeStandardHeader);
        }


        /// <summary>
        /// Download the data log from the connected device.
        /// </summary>
        public void DownloadDataLog(string filename, IProgress<int> progress, CancellationToken token, bool includeStandardHeader = true)
        {
            // Default spec with every field zero except ucSectionTo, which is set to 255.
            GenericLogSpec logSpec = new GenericLogSpec
            {
                ucUploadType = 0,
                ulTypeMask = 0,
                ucSectionFrom = 0,
                ucSectionTo = 255,
                ulDateFrom = 0,
                ulDateTo = 0,
                ulReserved = 0
            };

            DownloadDataLog(filename, progress, token, logSpec, includeStandardHeader);
        }

        /// <summary>
        /// Download the data log from the connected device.
        /// </summary>
        public void DownloadDataLog(string filename, IProgress<int> progress, CancellationToken token, GenericLogSpec logSpec, bool includeStandardHeader = true)
        {
            if (filename == null)
                throw new ArgumentNullException(nameof(filename));

            try
            {
                // File.Create truncates any existing file, so a failed download can leave a
                // partial or empty file. Any error is reported and rethrown as
                // CommunicationException.
                using (FileStream fileStream = File.Create(filename))
                {
                    DownloadDataLog(fileStream, progress, token, logSpec, includeStandardHeader);
                }
            }
            catch (Exception ex)
            {
                ObbeNia.Error.Instance.Report(ex);
                throw new CommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Download the data log from the connected device.
        /// </summary>
        public void DownloadDataLog(Stream stream, IProgress<int> progress, CancellationToken token, bool includeStandardHeader = true)
        {
            // Same default spec as the filename overload, for callers that already own a stream.
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            GenericLogSpec logSpec = new GenericLogSpec
            {
                ucUploadType = 0,
                ulTypeMask = 0,
                ucSectionFrom = 0,
                ucSectionTo = 255,
                ulDateFrom = 0,
                ulDateTo = 0,
                ulReserved = 0
            };

            DownloadDataLog(stream, progress, token, logSpec, includeStandardHeader);
        }

        /// <summary>
        /// Download the data log from the connected device.
        /// </summary>
        public void DownloadDataLog(Stream stream, IProgress<int> progress, CancellationToken token, GenericLogSpec logSpec, bool includeStandardHeader = true)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Caching is paused with an interval of 0 while the log is transferred; the saved
            // interval is restored in finally only if it was positive.
            var initialInterval = CachingIntervalMs;

            try
            {
                CachingIntervalMs = 0;

                var logData = _leProtMaster.DownloadDataLogAsync(
                    (byte)Address, 
                    progress, 
                    token, 
                    logSpec, 
                    TransmitRetries
                    ).GetAwaiter().GetResult();

                // Cancellation or an empty log returns without writing anything, not even the
                // header.
                if (token.IsCancellationRequested)
                    return;

                if (logData.Length == 0)
                    return;

                if (includeStandardHeader)
                {
                    // The text "Datalog extracted on " is 21 characters and the date adds 10,
                    // giving 31 bytes, so one zero byte of padding makes the 32-byte header.
                    var header = Encoding.ASCII.GetBytes($"Datalog extracted on {DateTime.Now.ToString("dd-MM-yyyy", DateTimeFormatInfo.InvariantInfo)}");
                    var data = header.Concat(Enumerable.Repeat((byte)0, 32 - header.Length)).ToArray();

                    // Math.Min caps the header at 32 bytes. Header text longer than that would
                    // make the Repeat count negative and throw before this point.
                    stream.Write(data, 0, Math.Min(data.Length, 32));
                }

                stream.Write(logData, 0, logData.Length);
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                throw new CommunicationException(ex.Message);
            }
            finally
            {
                // A previous interval of 0 or below is not restored, so caching then stays at 0.
                if (initialInterval > 0)
                {
                    CachingIntervalMs = initialInterval;
                }
            }
        }

        /// <summary>
        /// Upload a file to the device.
        /// </summary>
        /// <param name="filename">Path to file on host.</param>
        public LeProtResult UploadFile(string filename)
        {
            return UploadFile(filename, null);
        }

        /// <summary>
        /// Upload a file to the device.
        /// </summary>
        /// <param name="filename">Path to file on host.</param>
        /// <param name="progress">ProgressCallback</param>
        public LeProtResult UploadFile(string filename, IProgress<int> progress)
        {
            _log.LogInformation($"UploadFile called with filename: {filename}.");

            // The support flag is checked first, then the null name, then the file's existence,
            // each with its own exception.
            if (!SupportsFileUpload)
            {
                _log.LogError("File upload is not supported.");
                throw new CommunicationException("File upload is not supported.");
            }

            if (filename == null)
                throw new ArgumentNullException(nameof(filename));

            if (!File.Exists(filename))
                throw new CommunicationException($"File {filename} does not exist.");

            try
            {
                using (FileStream fileStream = File.OpenRead(filename))
                {
                    // Only the file-name part of the host path is used as the device file name;
                    // for example, C:\tmp\cfg.bin becomes cfg.bin.
                    return UploadFile(Path.GetFileName(filename), fileStream, progress);
                }
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                throw new CommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Download a file on the device. If the file exists in the current directory it will be overwritten!
        /// </summary>
        /// <param name="filename">Filename on device.</param>
        /// <param name="progress">ProgressCallback</param>
        public LeProtResult DownloadFile(string filename, IProgress<int> progress)
        {
            _log.LogInformation($"DownloadFile called with filename: {filename}.");

            if (!SupportsFileDownload)
            {
                _log.LogError("File download is not supported.");
                throw new CommunicationException("File download is not supported.");
            }

            if (filename == null)
                throw new ArgumentNullException(nameof(filename));

            // A local file at the target path is deleted first. A locked file turns into
            // CommunicationException before anything is requested from the device.
            if (File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    throw new CommunicationException($"File {filename} cannot be deleted - is it open? ({ex.Message}).");
                }
            }

            try
            {
                using (FileStream fileStream = File.Create(filename))
                {
                    // The device file name is the last part of the local path, and no cancellation
                    // is possible through this overload.
                    return this.DownloadFile(Path.GetFileName(filename), fileStream, progress, CancellationToken.None);
                }
            }
            catch (Exception ex)
            { 
                Error.Instance.Report(ex);
                throw new CommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Upload a file to the device.
        /// </summary>
        /// <param name="fileName">Filename on device.</param>
        /// <param name="stream">Data to upload.</param>
        /// <param name="progress">ProgressCallback</param>
        public LeProtResult UploadFile(string fileName, Stream stream, IProgress<int> progress)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Unlike the path overload, this one does not check SupportsFileUpload. Exceptions
            // become a Failure result rather than being thrown.
            int initialIntervalCaching = CachingIntervalMs;

            try
            {
                CachingIntervalMs = 0;

                // Each fragment is sized by NumberFileTransferOfBytes, which follows the current
                // CompatibilityMode.
                return _leProtMaster.UploadFileAsync((byte)Address, fileName, NumberFileTransferOfBytes, stream, progress).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return LeProtResult.Failure(ex);
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }
            }
        }

        /// <summary>
        /// Download a file from the device.
        /// The response does not include padding and represents the actual file
        /// </summary>
        /// <param name="fileName">Filename on device.</param>
        /// <param name="stream">Write downloaded file to this stream.</param>
        /// <param name="progress">ProgressCallback</param>
        /// <param name="token">CancellationToken</param>
        public LeProtResult DownloadFile(string fileName, Stream stream, IProgress<int> progress, CancellationToken token)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            int initialIntervalCaching = CachingIntervalMs;

            try
            {
                CachingIntervalMs = 0;

                var result = _leProtMaster.DownloadFileAsync((byte)Address, fileName, NumberFileTransferOfBytes, stream, progress, token).GetAwaiter().GetResult();

                // Failures are reported to the error service only when the master attached an
                // exception; the result is returned either way.
                if (result.Status == LeProtResultStatus.Failed && result.Exception != null)
                {
                    Error.Instance.Report(result.Exception);
                }

                return result;

            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                return LeProtResult.Failure(ex);
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }
            }
        }

        /// <summary>
        /// Download a large file from the device streaming it in smaller chunks
        /// </summary>
        /// <param name="maxStreamSize">Bytes to read before exiting. At least 2^16, must be a multiple of the chunk size.</param>
        public LeProtResult DownloadFileStream(string fileName, Stream stream, ushort maxStreamSize, IProgress<int> progress, CancellationToken token)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            int initialIntervalCaching = CachingIntervalMs;
            // Both caching and keepalive are paused for the transfer. Each interval is restored
            // only if it was positive before.
            int initialIntervalKeepAlive= KeepAliveIntervalMs;

            try
            {
                CachingIntervalMs = 0;
                KeepAliveIntervalMs = 0;

                ushort fragmentSize = (ushort)NumberFileTransferOfBytes;
                // fragmentsPerPart counts whole fragments, so the limit passed on is rounded
                // down to whole fragments. With maxStreamSize 60000 and 237-byte fragments this
                // gives 253 fragments, or 59961 bytes.
                int fragmentsPerPart = Math.Abs(maxStreamSize / fragmentSize);
                var result = _leProtMaster
                    .DownloadFileStreamAsync((byte)Address, fileName, stream, progress, token, fragmentSize, fragmentsPerPart * fragmentSize)
                    .GetAwaiter().GetResult();

                if (result.Status == LeProtResultStatus.Failed && result.Exception != null)
                {
                    Error.Instance.Report(result.Exception);
                }

                return result;
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                return LeProtResult.Failure(ex);
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }

                if (initialIntervalKeepAlive > 0)
                {
                    KeepAliveIntervalMs = initialIntervalKeepAlive;
                }
            }
        }

        /// <summary>
        /// Download a list of file on the device.
        /// </summary>
        public LeProtResult DownloadFileList(string directoryName, Stream stream, IProgress<int> progress, CancellationToken token)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // The support check throws; later errors are returned as Failure results instead.
            if (!SupportsFileList)
            {
                _log.LogError("Device does not support file listing.");
                throw new CommunicationException("Device does not support file listing.");
            }

            int initialIntervalCaching = CachingIntervalMs;

            try
            {
                CachingIntervalMs = 0;
                var result = _leProtMaster.DownloadFileListAsync((byte)Address, directoryName, NumberFileTransferOfBytes, stream, progress, token).GetAwaiter().GetResult();

                if (result.Status == LeProtResultStatus.Failed && result.Exception != null)
                {
                    Error.Instance.Report(result.Exception);
                }

                return result;

            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                return LeProtResult.Failure(ex);
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }
            }
        }

        /// <summary>
        /// Download info of the file
        /// </summary>
        public FileXferFileInfo DownloadFileInfo(string fileName)
        {
            int initialIntervalCaching = CachingIntervalMs;

            try
            {
                CachingIntervalMs = 0;
                // On any error the failure is reported and a default FileXferFileInfo is returned
                // instead of throwing.
                return _leProtMaster.DownloadFileInfoAsync((byte)Address, fileName).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                return new FileXferFileInfo();
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }
            }
        }

        /// <summary>
        /// List files in directory in the device.
        /// </summary>
        public List<string> ListFiles(string devicePath, IProgress<int> progress, CancellationToken token)
        {
            // The listing arrives as names each ended by a zero byte, read into memory in full
            // before parsing.
            using (MemoryStream stream = new MemoryStream(1024))
            {
                try
                {
                    // The result status is not checked, so the listing is taken from whatever
                    // bytes reached the stream. Any exception, including unsupported listing,
                    // is reported and makes the method return null rather than an empty list.
                    var result = this.DownloadFileList(devicePath, stream, progress, token);
                    List<string> fileList = new List<string>();

                    if (stream.Length != 0)
                    {
                        stream.Seek(0, SeekOrigin.Begin);

                        // For example, the bytes "a\0bc\0" give ["a","bc"]. Each byte is taken as
                        // one character, and two zero bytes in a row add an empty name.
                        while (stream.Position < stream.Length)
                        {
                            String s = string.Empty;
                            int b;
                            // ReadByte returns 0 at a name's end and -1 at the stream's end, so a
                            // last name without a terminator is still added.
                            while ((b = stream.ReadByte()) > 0)
                                s += (Char)b;
                            fileList.Add(s);
                        }
                    }
                    return fileList;
                }
                catch (Exception ex)
                {
                    Error.Instance.Report(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Delete a file on the device.
        /// </summary>
        /// <returns>True for success</returns>
        public LeProtResult DeleteFile(string fileName)
        {
            int initialIntervalCaching = CachingIntervalMs;

            // The support check happens before the try, so an unsupported delete throws instead of
            // returning a Failure result.
            if (!SupportsFileDelete)
            {
                _log.LogError("File deletion is not supported.");
                throw new CommunicationException("File deletion is not supported.");
            }

            try
            {
                CachingIntervalMs = 0;
                var result = _leProtMaster.DeleteFileAsync((byte)Address, fileName).GetAwaiter().GetResult();

                if (result.Status == LeProtResultStatus.Failed && result.Exception != null)
                {
                    Error.Instance.Report(result.Exception);
                }

                return result;
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                return LeProtResult.Failure(ex);
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }
            }
        }

        /// <summary>
        /// Download a complete a list of file on the device.
        /// </summary>
        public LeProtResult DownloadFileList(Stream stream, IProgress<int> progress, CancellationToken token)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            if (!SupportsFileList)
            {
                _log.LogError("Device does not support file listing.");
                throw new CommunicationException("Device does not support file listing.");
            }

            int initialIntervalCaching = CachingIntervalMs;

            try
            {
                CachingIntervalMs = 0;
                // Same as the directory overload but without a directory name, listing all files.
                var result = _leProtMaster.DownloadFileListAsync((byte)Address, NumberFileTransferOfBytes, stream, progress, token).GetAwaiter().GetResult();

                if (result.Status == LeProtResultStatus.Failed && result.Exception != null)
                {
                    Error.Instance.Report(result.Exception);
                }

                return result;

            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
                return LeProtResult.Failure(ex);
            }
            finally
            {
                if (initialIntervalCaching > 0)
                {
                    CachingIntervalMs = initialIntervalCaching;
                }
            }
        }

        /// <summary>
        /// Writes to the default snapshot path, which is derived from the device name.
        /// </summary>
        public string CreateSnapshot()
        {
            return CreateSnapshot(SnapshotFileName);
        }

        public string CreateSnapshot(string filePath)
        {
            CsvFile file = null;
            try
            {
                _log.LogDebug("CreateSnapshot: Creating file {0} .", filePath);
                // The target folder is created if needed. An existing file at the path is handled
                // by CsvFile, with the header row written by Open.
                FileUtility.EnsureFolderExist(FileUtility.GetFolder(filePath));
                file = new CsvFile(filePath);

                file.Open(null, new string[]{
                            "Time Stamp",
                            "Parameter Name",
                            "Type",
                            "Format",
                            "Number Value",
                            "String Value",
                            "Bytes Value",
                });

                foreach (var info in Parameters.Values)
                {
                    // Each value is requested without forcing a read. A result that is not a
                    // LeProtParameterValue is logged and gets no row.
                    var currentValue = this.ReadValue(info, false);
                    var val = currentValue as LeProtParameterValue;
                    if (val != null)
                    {
                        // One row per parameter holding its timestamp, id, type, format, numeric
                        // value, text value and the encoded bytes as hyphen-separated hex.
                        file.AppendLine(
                            val.TimeStamp.ToString(CultureInfo.InvariantCulture),
                            info.Id,
                            info.DataType.ToString(),
                            LeProtParameterInfo.GetFormat(info.Format),
                            val.ToDouble().ToString(),
                            val.ToString(),
                            BitConverter.ToString(val.Encode()));
                    }
                    else
                    {
                        _log.LogError("CreateSnapshot: Missing device value for parameter {0}.", info == null ? "null" : (info.Id ?? "(no id)"));
                    }
                }

                file.Close();
            }
            catch (Exception ex)
            {
                // The file is closed before the error is reported and rethrown as
                // CommunicationException, so a partial snapshot may remain on disk.
                file?.Close();
                string error = "Error occured the snapshot could not be created (" + ex.Message + ").";
                _log.LogError(error);
                ObbeNia.Error.Instance.Report(error, Environment.StackTrace);
                throw new CommunicationException(error);
            }

            return filePath;
        }

        /// <summary>
        /// Device thread, updating parameters.
        /// </summary>
        protected internal override void DeviceThread()
        {
            // A fresh event is created for each thread run and is signalled only when the polling
            // loop ends.
            DeviceThreadDone = new ManualResetEvent(false);
            var currentGroupIndex = 0;
            // Groups are built once from the parameters present at thread start. With no
            // parameters the method returns at once and DeviceThreadDone is never set.
            var requests = SplitToReadRequests(Parameters.Values.ToArray());

            if (requests.Count > 0)
            {
                var firstTry = true;
                while (DeviceThreadRunning)
                {
                    try
                    {
                        // After a failure the baud rate was reset to the default, so the next pass
                        // switches back to the maximum rate before polling, when switching is
                        // supported.
                        if (SupportsBaudrateSwitching && !firstTry)
                        {
                            _leProtMaster.ChangeToMaximumBaudRate((byte)Address, TransmitRetries);
                            firstTry = true;
                        }


                        // While caching, each pass reads one group and advances round-robin. For
                        // example, with 3 groups the order is 0, 1, 2, 0.
                        if (IsCaching)
                        {
                            UpdateParameters(requests[currentGroupIndex]);
                            currentGroupIndex++;
                            if (currentGroupIndex >= requests.Count)
                            {
                                currentGroupIndex = 0;
                            }
                        }
                        else if (IsKeepingAliveOrCaching)
                        {
                            // Without caching, only keepalives are sent, once more than the
                            // interval minus 500 ms has passed. For example, with 5000 ms a
                            // keepalive goes out after 4500 ms.
                            if ((DateTime.UtcNow.Subtract(_leProtMaster.LastKeepAliveTime).TotalMilliseconds) > (KeepAliveIntervalMs - 500))
                            {
                                KeepAlive();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Remove loss on comm params from cache.
                        foreach (var valueInfo in requests[currentGroupIndex])
                        {
                            // Drops the values of the group at currentGroupIndex, which is the
                            // group that failed when UpdateParameters threw.
                            var p = valueInfo as LeProtParameterInfo;
                            if (p != null)
                            {
                                _cache.Remove(p);
                            }
                        }
                        Error.Instance.Report(ex);
                        OnResponseTimeout(new ResponseTimeoutEventArgs(Address));
                        // After the failure is reported and the timeout event raised, the thread
                        // waits a second, resets the master to the default baud rate, and clears
                        // firstTry so the next pass restores the maximum rate.
                        Thread.Sleep(1000);

                        // The current group of parameters could not be reached, reset the communication to make a fresh connection
                        // if we got a request timeout
                        _leProtMaster.ChangeToDefaultBaudRate();
                        firstTry = false;
                    }
                    finally
                    {
                        if (IsCaching)
                        {
                            // The wait between passes is the caching interval, or a fixed 500 ms
                            // when only keeping alive.
                            Thread.Sleep(CachingIntervalMs);
                        }
                        else
                        {
                            // Faster loop in this case to be able to provide more responsve behaviour
                            Thread.Sleep(500);
                        }
                    }
                }
                DeviceThreadDone.Set();
            }
        }

        /// <summary>
        /// Create physical parameter and update cache. Will trigger value updated event for each changed parameter.
        /// </summary>
        private void UpdateParameters(ValueInfo[] request)
        {
            _log.LogDebug("UpdateParameters called.");

            var index = 0;

            // Cast throws if any entry is not a LeProtParameterInfo. Constant parameters that
            // already have a cached, non-null value are skipped and not requested again.
            var infos = request.Cast<LeProtParameterInfo>()
                .Where(p => p != null)
                .Where(p => ((p.Flags & DfFlags.Const) == 0) || (_cache.Get(p) == null) || (_cache.Get(p).Content == null))
                .ToList();

            // The requested index order must match the order of infos, because the reply is
            // decoded sequentially in that same order.
            var pars = infos.Select(p => p.Index).ToList();

            _log.LogDebug("UpdateParameters: Getting raw data ({0} bytes).", NumberDataOfBytes);
            // One GetRaw telegram fetches all indices at once, with NumberDataOfBytes as the reply
            // size.
            var data = _leProtMaster.GetRawAsync((byte)Address, pars.ToArray(), NumberDataOfBytes, TransmitRetries).GetAwaiter().GetResult();
            // A single timestamp is taken after the reply and shared by every value decoded from
            // it.
            var timestamp = DateTime.Now;
            _log.LogDebug("UpdateParameters: Got raw data ({0} bytes).", data.Count());

            // Decode advances the shared index past each value's bytes, so each parameter reads
            // the bytes directly after the previous one. UpdateValue then stores the value and
            // raises the change event.
            foreach (var parameter in infos)
            {
                var parameterValue = new LeProtParameterValue(parameter)
                {
                    TimeStamp = timestamp
                };

                _log.LogDebug("UpdateParameters: Decoding parameter {0} value, data index {1}.", parameter.Id, index);

                // Decode the value from the byte stream.
                parameterValue.Decode(data, ref index);
                if (parameterValue.Content == null)
                {
                    _log.LogDebug("UpdateParameters: Decoded value to null");
                }
                else
                {
                    _log.LogDebug("UpdateParameters: Decoded value to {0}", parameterValue.Content);
                }

                // Update value (will trigger value updated callback if value has been updated).
                ValueUpdateStrategy.UpdateValue(parameterValue, _cache, OnValueChanged);
            }
        }

        /// <summary>
        /// Split parameters into groups of parameters having a combined size less or equal to the data length and not exceeding the maximum number of request parameters.
        /// </summary>
        private List<ValueInfo[]> SplitToReadRequests(IEnumerable<ValueInfo> parameters)
        {
            // Splits greedily, starting a new group when adding a parameter would exceed the byte
            // limit or the parameter count. A null input gives an empty list.
            var groups = new List<ValueInfo[]>();

            if (parameters != null)
            {
                // Number of bytes
                var numberOfBytes = 0;
                // Number of max bytes. 
                var maxBytes = NumberDataOfBytes;
                // Maximum number of parameters in one request.
                var maxParameters = NumberOfRequestParameters;
                var parameterList = new List<ValueInfo>();

                foreach (var parameter in parameters)
                {
                    if (parameter != null)
                    {
                        numberOfBytes += parameter.Size;
                        // For example, with a 70-byte limit and sizes 40, 20 and 30: 40 + 20 = 60
                        // fits, but 90 does not, so [40, 20] is closed and 30 starts the next
                        // group.
                        if (parameterList.Count < maxParameters && numberOfBytes <= maxBytes)
                        {
                            parameterList.Add(parameter);
                        }
                        else
                        {
                            groups.Add(parameterList.ToArray());
                            // The running byte count restarts at the size of the parameter that
                            // did not fit, which becomes the only member of the new group.
                            numberOfBytes = parameter.Size;
                            parameterList.Clear();
                            parameterList.Add(parameter);
                        }
                    }
                    else
                    {
                        _log.LogError("SplitToReadRequests: ValueInfo object in parameters list was null");
                    }
                }

                // The last partly filled group is added here, because the loop closes a group only
                // when a parameter overflows it.
                if (parameterList.Count > 0)
                {
                    groups.Add(parameterList.ToArray());
                }
            }
            else
            {
                _log.LogError("SplitToReadRequests: parameters list was null");
            }

            return groups;
        }

        /// <summary>
        /// ParseInformation
        /// </summary>
        private void ParseInformation()
        {
            if (!string.IsNullOrEmpty(Information))
            {
                // The software-id string is a list of entries separated by zero bytes; empty
                // entries are dropped.
                var information = Information.Split(new string[] { "\0" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var item in information)
                {
                    // An entry starting "05=" replaces Name. If it comes after a "09=" entry, the
                    // earlier suffix is lost.
                    if (item.StartsWith("05="))
                    {
                        Name = item.Substring(3);
                    }
                    else if (item.StartsWith("09="))
                    {
                        // An entry starting "09=" appends an underscore and its value. For
                        // example, "05=Pump" then "09=2" gives "Pump_2".
                        Name = Name + "_" + item.Substring(3);
                    }

                    else if (item.StartsWith("20="))
                    {
                        // The value is parsed as hex. For example, "20=1A" gives 26 as the feature
                        // bits, while an unparsable value leaves the old features in place.
                        if (int.TryParse(item.Substring(3), System.Globalization.NumberStyles.HexNumber, null, out var val))
                        {
                            _softFeatures = (IxnemexInfoDefs.SoftFeatures)(uint)val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get device parameter information via "Upload1"
        /// </summary>
        private LeProtParameterInfo[] GetParametersViaUpload1(IProgress<int> progress, CancellationToken token)
        {
            var parameters = new List<LeProtParameterInfo>();

            var uploads = this._leProtMaster.GetUploadsAsync((byte)Address, token, progress, this.TransmitRetries).GetAwaiter().GetResult();

            foreach (Upload1 upload in uploads)
            {
                // Entries reporting no parameters in their task are skipped. The index comes
                // straight from the entry's task and parameter numbers.
                if (upload.NumberOfParInTask > 0)
                {
                    var index = new ParameterIndex(upload.Task, upload.Par);
                    LeProtParameterInfo newparameter = CreateParameter(upload, index);
                    if (parameters.Any(p => p.Id == newparameter.Id))
                    {
                        // A duplicate id is added anyway with a console message when doublets are
                        // allowed; otherwise the whole upload fails.
                        if (AllowParameterDouplets)
                            // For backward compatibility with tools that use
                            // an older protcomm and would otherwise throw
                            // an exception when trying to connect to the device.
                            Console.WriteLine("Error in Upload1. " + newparameter.Id + " is a doublet");
                        else
                            throw new CommunicationException("Error in Upload1. " + newparameter.Id + " is a doublet");
                    }
                    parameters.Add(newparameter);
                }
            }

            return parameters.ToArray();
        }

        /// <summary>
        /// Get device parameter information via "Upload2"
        /// </summary>
        private (bool, LeProtParameterInfo[]) GetParametersViaUpload2(IProgress<int> progress, CancellationToken token)
        {
            var parameters = new List<LeProtParameterInfo>();

            var response = this._leProtMaster.GetUpload2sAsync((byte)Address, token, progress, this.TransmitRetries).GetAwaiter().GetResult();

            var groupName = (string)null;
            // The group starts at -1 so that the first group entry moves it to 0, and each group
            // restarts the parameter counter at 0.
            var index = new ParameterIndex { Group = -1 };

            foreach (Upload2 upload in response.Item2)
            {
                if (upload.Type == (byte)ParameterType.Group) // Group name.
                {
                    groupName = BytesToString(upload.Name);
                    index.Parameter = 0;
                    index.Group++;
                }
                else
                {
                    try
                    {
                        // Parameters listed before any group name are skipped and do not advance
                        // the index.
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            LeProtParameterInfo newparameter = CreateParameter(upload, groupName, index);
                            if (parameters.Any(p => p.Id == newparameter.Id))
                            {
                                throw new CommunicationException("Error in Upload2. " + newparameter.Id + " is a doublet");
                            }
                            parameters.Add(newparameter);
                            index.Parameter++;
                        }
                    }
                    catch (CommunicationException ex)
                    {
                        // A duplicate or unknown type is reported and that parameter skipped
                        // without advancing the index, so the following parameters take over its
                        // position.
                        Error.Instance.Report(ex);
                    }
                }
            }

            // The completeness flag from the master is passed through; Connect saves the
            // definitions only when it is true.
            return (response.Item1, parameters.ToArray());
        }

        /// <summary>
        /// Creates a parameter based on upload1.
        /// </summary>
        private LeProtParameterInfo CreateParameter(Upload1 upload1, ParameterIndex index)
        {
            if (!Enum.IsDefined(typeof(ParameterType), upload1.Type))
                throw new CommunicationException(String.Format("Unknown Upload1.Type value ({0})", upload1.Type));

            // Bit 0 of FeatureFlags marks an enumeration. An enumeration keeps the device format
            // and has no scale, while other types use format 0 and a scale, where 0 becomes 1.
            var isEnumeration = (upload1.FeatureFlags & 0x01) == 0x01;

            var format = isEnumeration ? upload1.Format : (byte)0;

            var scale = !isEnumeration ? ((upload1.Scale > 0) ? upload1.Scale : 1) : (uint?)null;

            var type = (ParameterType)upload1.Type;

            // The value size comes from the parameter type together with the size reported by the
            // upload entry.
            var size = LeProtParameterInfo.ValueSize(type, upload1.Size);

            (double minimum, double maximum, double? defaultvalue) = InterpretMinMax(upload1.Min, upload1.Max, upload1.Default, type);

            // The id is the task name and parameter name joined by a dot.
            var name = $"{upload1.TName}.{upload1.PName}";

            var flags = DecodeFlags(upload1.Flag, out var accessLevelRead, out var accessLevelWrite);

            // match 0 -> Default error handler, match 1 -> external error handler
            var errorhandling = (upload1.FeatureFlags & 0x04) == 0x04;

            return new LeProtParameterInfo(name, index, type, format, size, flags, accessLevelRead, accessLevelWrite, minimum, maximum, defaultvalue, scale, errorhandling);
        }

        /// <summary>
        /// Creates a parameter based on upload2.
        /// </summary>
        private LeProtParameterInfo CreateParameter(Upload2 upload2, string groupName, ParameterIndex index)
        {
            if (!Enum.IsDefined(typeof(ParameterType), upload2.Type))
                throw new CommunicationException(String.Format("Unknown Upload2.Type value ({0})", upload2.Type));

            var type = (ParameterType)upload2.Type;
            // Upload2 has no separate size field, so its Max field is passed as the size argument;
            // the default value and scale stay null.
            var size = LeProtParameterInfo.ValueSize(type, upload2.Max);
            (double minimum, double maximum, double? defaultvalue) = InterpretMinMax(upload2.Min, upload2.Max, null, type);
            // Group and parameter names are cut at the first zero byte and trimmed before being
            // joined with a dot.
            var name = $"{groupName}.{BytesToString(upload2.Name)}";
            var flags = DecodeFlags(upload2.Flags, out var accessLevelRead, out var accessLevelWrite);

            return new LeProtParameterInfo(name, index, type, upload2.Format, size, flags, accessLevelRead, accessLevelWrite, minimum, maximum, defaultvalue, null, false);
        }

        private static (double, double, double?) InterpretMinMax(int uplMin, int uplMax, int? uplDefault, ParameterType type)
        {
            double minValue = 0;
            double maxValue = 0;
            double? defaultValue = null;
            // Non-numeric types keep 0, 0 and no default. Numeric types take the raw limits.
            if (type.IsNumber()) // All other types are fixed and doesnt have a min and a max value.
            {
                if (type.IsUnsigned())
                {
                    // For unsigned types the raw bits are taken as unsigned. For example, an
                    // uplMin of -1 becomes 4294967295.
                    minValue = (uint)uplMin;
                    maxValue = (uint)uplMax;
                    defaultValue = (uint?)uplDefault;
                }
                else
                {
                    minValue = uplMin;
                    maxValue = uplMax;
                    defaultValue = uplDefault;
                }
            }

            return (minValue, maxValue, defaultValue);
        }

        /// <summary>
        /// DecodeFlags/AccesLevel
        /// </summary>
        private DfFlags DecodeFlags(byte flagsByte, out byte accessLevelRead, out byte accessLevelWrite)
        {
            // Both access levels start at 0 and are then derived from the flags.
            DfFlags flags = (DfFlags)flagsByte;
            accessLevelRead = accessLevelWrite = 0;

            // Without statics support, the Const flag is cleared, so UpdateParameters re-reads
            // such parameters on every poll. The subtraction runs only after the bit has been
            // confirmed set.
            if (!SupportsStatics && ((flags & DfFlags.Const) == DfFlags.Const))
            {
                // Remove const flag.
                flags = (DfFlags)(flags - DfFlags.Const);
            }

            // With access-level support, the four setup and visibility flags are cleared, and both
            // levels come from a table row picked by the upper four bits of the raw byte, which
            // range from 0 to 15.
            if (SupportsAccessLevel)
            {
                if ((flags & DfFlags.FactorySetup) == DfFlags.FactorySetup)
                    flags = (DfFlags)(flags - DfFlags.FactorySetup);

                if ((flags & DfFlags.ParameterSetup) == DfFlags.ParameterSetup)
                    flags = (DfFlags)(flags - DfFlags.ParameterSetup);

                if ((flags & DfFlags.Hidden) == DfFlags.Hidden)
                    flags = (DfFlags)(flags - DfFlags.Hidden);

                if ((flags & DfFlags.ReadOnly) == DfFlags.ReadOnly)
                    flags = (DfFlags)(flags - DfFlags.ReadOnly);

                var index = (flagsByte >> 4);
                accessLevelRead = LeProtParameterInfo.CAccessLevels[index, 0];
                accessLevelWrite = LeProtParameterInfo.CAccessLevels[index, 1];
            }
            else
            {
                // Otherwise the levels are derived from the flags in order, so ReadOnly, checked
                // last, overrides the write level set by FactorySetup or Hidden.
                if ((flags & DfFlags.FactorySetup) != 0)
                    accessLevelWrite = 2;

                if ((flags & DfFlags.Hidden) != 0)
                {
                    accessLevelRead = 3;
                    accessLevelWrite = 3;
                }

                if ((flags & DfFlags.ReadOnly) != 0)
                    accessLevelWrite = 255;
            }

            return flags;
        }

        /// <summary>
        /// Gets string from bytes.
        /// </summary>
        private static string BytesToString(byte[] bytes)
        {
            string s = System.Text.Encoding.ASCII.GetString(bytes);

            // For example, the bytes "Temp  \0\0" become "Temp": text after the first zero byte is
            // dropped, then surrounding whitespace is trimmed.
            return s.Split('\0')[0].Trim();
        }

        /// <summary>
        /// CreateValueObject
        /// </summary>
        public override Value CreateValueObject(ValueInfo valueInfo, object value)
        {
            // Infos of other types give null. A string is parsed by the value itself, and anything
            // else goes to the value constructor.
            if ((valueInfo as LeProtParameterInfo) == null)
                return null;
            else if (value is string stringValue)
            {
                var v = new LeProtParameterValue(valueInfo as LeProtParameterInfo);
                v.Parse(stringValue);
                return v;
            }
            else
            {
                return new LeProtParameterValue(valueInfo as LeProtParameterInfo, value);
            }
        }

        /// <summary>
        /// Cancel a file upload/download
        /// </summary>
        public void CancelUploadFile()
        {
            // Cancellation is passed to the master, and nothing happens if no master is set.
            _leProtMaster?.CancelFileUpload();
        }

        public bool CanCancelFileTransfer
        {
            get
            {
                // Reports false when no master is set.
                return _leProtMaster?.CanCancelFileTransfer ?? false;
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// PropertyChanged 
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// OnPropertyChanged
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the name of the calling property when no name is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// FixFilename
        /// </summary>
        private static string FixFilename(string fileName)
        {
            // Replaces nine characters that Windows does not allow in file names with underscores.
            // For example, "Pump/A:1" becomes "Pump_A_1". A null name throws here.
            return fileName.Replace('\\', '_')
                           .Replace('/', '_')
                           .Replace(':', '_')
                           .Replace('*', '_')
                           .Replace('?', '_')
                           .Replace('\"', '_')
                           .Replace('<', '_')
                           .Replace('>', '_')
                           .Replace('|', '_');
        }
        #endregion

        #region Device LeProt extension
        /// <summary>
        /// The interface methods take device paths, ensure a leading slash and add the file prefix.
        /// For example, "log.txt" becomes "file:/log.txt". Only an Ok status counts as success.
        /// </summary>
        bool ILeProtDevice.DownloadFile(string fileName, Stream stream, IProgress<int> progress, CancellationToken token)
        {
            // Filename, min. 1 char incl. /
            if (!fileName.StartsWith("/"))
            {
                // This should not happen. Lets accept it and insert an slash.
                fileName = fileName.Insert(0, "/");
            }

            var filePath = _prefix + fileName;

            return (this.DownloadFile(filePath, stream, progress, token).Status == LeProtResultStatus.Ok);
        }

        /// <summary>
        /// Uses the same path rules as the download. A failed listing gives null from ListFiles.
        /// </summary>
        List<string> ILeProtDevice.ListFiles(string devicePath, IProgress<int> progress, CancellationToken token)
        {
            // Filename, min. 1 char incl. /
            if (!devicePath.StartsWith("/"))
            {
                // This should not happen. Lets accept it and insert an slash.
                devicePath = devicePath.Insert(0, "/");
            }

            return this.ListFiles(_prefix + devicePath, progress, token);
        }

        /// <summary>
        /// Returns only the size field of the info, including from the default object returned
        /// after an error.
        /// </summary>
        uint ILeProtDevice.DownloadFileInfo(string fileName)
        {
            // Filename, min. 1 char incl. /
            if (!fileName.StartsWith("/"))
            {
                // This should not happen. Lets accept it and insert an slash.
                fileName = fileName.Insert(0, "/");
            }

            return this.DownloadFileInfo(_prefix + fileName).FileSize;
        }

        /// <summary>
        /// Uses the same path rules. The chunk limit is passed on unchanged to DownloadFileStream,
        /// which rounds it down to whole fragments.
        /// </summary>
        bool ILeProtDevice.DownloadFileStream(string fileName, Stream stream, ushort maxStreamSize, IProgress<int> progress, CancellationToken token)
        {
            // Filename, min. 1 char incl. /
            if (!fileName.StartsWith("/"))
            {
                // This should not happen. Lets accept it and insert an slash.
                fileName = fileName.Insert(0, "/");
            }

            var filePath = _prefix + fileName;

            return (this.DownloadFileStream(filePath, stream, maxStreamSize, progress, token).Status == LeProtResultStatus.Ok);
        }
        #endregion

    }
}
