/*
 * Drives a frequency converter at one bus address through a shared master. Each request carries
 * the current control word and reference value, and each valid reply brings back a status word and
 * actual speed, which listeners receive through PropertyChanged. ReadValues serves values from a
 * cache and goes to the device only for uncached entries or when forced, passing decoded values to
 * the update strategy set in the constructor. WriteValues sends encoded values, drops their cache
 * entries and can read them back. While caching is on, a background loop refreshes the parameters
 * in groups of ten, one group per caching interval; Disconnect stops it and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using ObbeNia.Behavior;
using ObbeNia.Behavior.ParameterUpdateStrategies;
using Ixnemex.Common.Logging;
using Ixnemex.Core.Data;
using Microsoft.Extensions.Logging;

namespace ObbeNia.DanfossFc
{
    public class DanfossFcDevice : Device, INotifyPropertyChanged
    {
        private readonly ILogger _log =
            ApplicationLogging.CreateLogger("Log.ObbeNia.DanfossFc.DanfossFcDevice");

        /// <summary>
        /// Each retry is an extra attempt after the first, since the master loops while attempt
        /// &lt;= retries: the default 3 allows up to four sends of one request.
        /// </summary>
        private const int DefaultTransmitRetries = 3;
        private const int MinTransmitRetries = 0;
        private const int MaxTransmitRetries = 8;
        private int _transmitRetries = DefaultTransmitRetries;
        private readonly DanfossFcMaster _danfossFcMaster;
        private short _referenceValue;
        private short _actualSpeed;
        private ushort _statusWord;
        private ushort _controlWord;
        /// <summary>
        /// Raw reference and speed values are divided by this to give percent, so a raw 16384 reads
        /// as 100 and 8192 as 50.
        /// </summary>
        private const double SpeedScale = 163.84;
        private readonly Dictionary<string, DanfossFcValueInfo> _parameters;
        private readonly CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        private readonly ValueCache<DanfossFcValue> _cache;
        private const int ReadRequestSize = 10;

        public event PropertyChangedEventHandler PropertyChanged;

        internal DanfossFcDevice(int address, DanfossFcMaster danfossFcMaster, ValueInfo[] parameters) 
            : base(new UpdateOnChangedStrategy<DanfossFcValue>())
        {
            Address = address;
            _danfossFcMaster = danfossFcMaster;
            CachingIntervalMs = DefaultCachingIntervalMs;
            _parameters = new Dictionary<string, DanfossFcValueInfo>();
            _cache = new ValueCache<DanfossFcValue>();
            StatusWord = 512;
            foreach (var parameter in parameters)
            {
                if (parameter is DanfossFcValueInfo info)
                {
                    // A later parameter with the same Id replaces an earlier one, and infos of any
                    // other type are skipped.
                    _parameters[parameter.Id] = info;
                }
            }
        }

        /// <summary>
        /// True only while the master holds an open stream and the background loop is running, so
        /// an open port alone does not count.
        /// </summary>
        public override bool IsConnected => _danfossFcMaster.IsOpen && DeviceThreadRunning;

        public int TransmitRetries
        {
            get => _transmitRetries;
            set
            {
                // Outside 0 to 8 the setter throws and the old count stays.
                if (value >= MinTransmitRetries && value <= MaxTransmitRetries)
                {
                    _transmitRetries = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException(
                        $"{nameof(TransmitRetries)} must be in the range {MinTransmitRetries} to {MaxTransmitRetries}.");
                }
            }
        }

        public ushort ControlWord
        {
            get => _controlWord;
            set
            {
                if (_controlWord != value)
                {
                    _controlWord = value;
                    OnPropertyChanged(nameof(ControlWord));
                }
            }
        }

        public ushort StatusWord
        {
            get => _statusWord;
            private set
            {
                if (_statusWord != value)
                {
                    _statusWord = value;
                    OnPropertyChanged(nameof(StatusWord));
                }
            }
        }

        /// <summary>
        /// The setter scales percent to a raw short, truncating toward zero: 50 gives 8192, and
        /// 0.01 gives 1.6384, stored as 1, which reads back as about 0.0061. The change event fires
        /// only when the raw value differs.
        /// </summary>
        public double ReferenceValuePercent
        {
            get => _referenceValue / SpeedScale;
            set
            {
                if (_referenceValue != (short) (value * SpeedScale))
                {
                    _referenceValue = (short) (value * SpeedScale);
                    OnPropertyChanged(nameof(ReferenceValuePercent));
                }
            }
        }

        /// <summary>
        /// Unlike ReferenceValuePercent, the setter takes the raw speed from a reply, not a
        /// percent; only the getter divides by SpeedScale.
        /// </summary>
        public double ActualSpeedPercent
        {
            get => _actualSpeed / SpeedScale;
            private set
            {
                if (_actualSpeed != (short) value)
                {
                    _actualSpeed = (short) value;
                    OnPropertyChanged(nameof(ActualSpeedPercent));
                }
            }
        }

        public override void Connect(CancellationToken token, IProgress<int> progress,
            DeviceInformationCheckCallback deviceInformationCheckCallback)
        {
            _log.LogDebug("Connect.");

            base.Connect(token, progress, deviceInformationCheckCallback);

            // Raised after the base connect so listeners reread the held values even if none
            // changed.
            OnPropertyChanged(nameof(ActualSpeedPercent));
            OnPropertyChanged(nameof(StatusWord));
        }

        public override void Disconnect()
        {
            _log.LogInformation("Disconnect.");

            StopDeviceThread();
            // Emptying the cache makes the next ReadValues go to the device for each parameter
            // instead of returning values from an earlier session.
            _cache.Clear();
        }

        /// <summary>
        /// Returns one value per info, read from the device when forced or not cached, otherwise
        /// taken from the cache. Infos that are not DanfossFcValueInfo are never read but are still
        /// looked up in the cache. A timeout raises the timeout event and ends the loop, so the
        /// array then holds only the values before the failed one.
        /// </summary>
        public override Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress)
        {
            _log.LogDebug($"ReadValues: {valueInfos?.Count().ToString() ?? "null"} values.");

            var values = new List<Value>();

            ushort statusWord = 0;
            short actualSpeed = 0;
            bool updated = false;
            var parameters = valueInfos.ToArray();

            for (var i = 0; i < parameters.Length; i++)
            {
                if (parameters[i] is DanfossFcValueInfo info)
                {
                    // With forceRead false, a cached entry skips the bus entirely and leaves
                    // updated at its earlier value.
                    if (forceRead || !_cache.Exists(parameters[i]))
                    {
                        byte[] result;

                            try
                            {
                                if (info.DanfossFcDataType == DanfossFcValueInfo.DataType.TextString)
                                {
                                    result = _danfossFcMaster.ReadParameterText(Address, info.Address, info.Index, ControlWord,
                                        _referenceValue, TransmitRetries, out statusWord, out actualSpeed);

                                    // result is null, among other cases, when the checksum fails
                                    // or the reply command is unknown; status and speed then come
                                    // back as 0 and are not taken.
                                    if (result != null)
                                    {
                                        _log.LogDebug(
                                            $"ReadValues: Read {result.Length} bytes at text register address {info.Address}.");
                                    }
                                }
                                else
                                {
                                    result = _danfossFcMaster.ReadParameterNumeric(Address, info.Address, info.Index,
                                        ControlWord, _referenceValue, TransmitRetries, out statusWord, out actualSpeed);

                                    if (result != null)
                                    {
                                        _log.LogDebug(
                                            $"ReadValues: Read {result.Length} bytes at numeric register address {info.Address}.");
                                    }
                                }
                            }
                            catch (TimeoutException)
                            {
                                _log.LogError("ReadValues: Timeout.");
                                OnResponseTimeout(new ResponseTimeoutEventArgs(Address));
                                break;
                            }

                            // Set by each read, so status and speed are pushed only while the
                            // last read gave a valid reply.
                            updated = result != null;

                        // A null result leaves the cached value as it is.
                        if (result != null)
                        {
                            var dataElement = new DanfossFcValue(info);

                            // Decode data.
                            dataElement.Decode(result);

                            // If cached value exists already, it should only be updated if the value changed.
                            ValueUpdateStrategy.UpdateValue(dataElement, _cache, OnValueChanged);
                        }
                    }
                }

                // Return read/cached value.
                values.Add(_cache.Get(parameters[i]));

                // Progress is reported before an item counts as done: with 4 items the reports are
                // 0, 25, 50 and 75, never 100.
                progress?.Report((int) (i * (100.0 / parameters.Length)));

                // Update if any value was read, after progress report, because we're on GUI thread.
                if (updated)
                {
                    // These come from the latest read that got a valid reply; an item served from
                    // the cache reapplies the same numbers, which the setters ignore as unchanged.
                    StatusWord = statusWord;
                    ActualSpeedPercent = actualSpeed;
                }

                // Stop reading more values if cancelled.
                if (_cancelTokenSource.IsCancellationRequested)
                {
                    // Checked after each item, so a cancel takes effect between reads, never
                    // during one.
                    break;
                }
            }

            return values.ToArray();
        }

        /// <summary>
        /// Writes each DanfossFcValue in turn; other values are skipped but still count toward
        /// progress. The reply's status word and speed go straight into the fields through the out
        /// arguments.
        /// </summary>
        public override void WriteValues(Value[] values, IProgress<int> progress)
        {
            _log.LogDebug($"WriteValues: {values?.Count().ToString() ?? "null"} values.");

            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] is DanfossFcValue value)
                {
                    var info = value.Information as DanfossFcValueInfo;

                    var payload = value.Encode();
                    _log.LogDebug($"WriteValues: Writing {payload.Length} bytes at register address {info.Address}.");

                    _danfossFcMaster.WriteParameter(Address, info.Address, info.Index, payload, ControlWord,
                        _referenceValue, TransmitRetries, out _statusWord, out _actualSpeed);

                    _cache.Remove(info); // Remove so a read will definitely be performed after the write.

                    if (ReadAfterWrite)
                    {
                        // With ReadAfterWrite on, the written parameter is read back with the
                        // forcing flag, refilling the cache entry just removed.
                        this.ReadValue(info, true);
                    }
                }

                progress?.Report((int) (i * (100.0 / values.Length)));
            }
        }

        /// <summary>
        /// Reads one group of parameters per pass and wraps to the first group after the last: with
        /// 23 parameters the groups hold 10, 10 and 3, read in that order. A failure is reported,
        /// raised as a response timeout and followed by a one-second pause on top of the normal
        /// sleep. DeviceThreadDone is created anew on each start and set once DeviceThreadRunning
        /// turns false.
        /// </summary>
        protected internal override void DeviceThread()
        {
            var index = 0;
            DeviceThreadDone = new ManualResetEvent(false);

            var parameters = _parameters.Values.ToArray();
            // With no parameters the single group is empty and each pass reads nothing.
            var readRequests = SplitToReadRequests(parameters);

            if (readRequests.Count > 0)
            {
                while (DeviceThreadRunning)
                {
                    try
                    {
                        // While caching is off the index does not advance, so reading resumes at
                        // the same group when caching turns back on.
                        if (IsCaching)
                        {
                            foreach (var reg in readRequests[index])
                            {
                                this.ReadValue(reg, true);
                            }

                            index++;

                            if (index >= readRequests.Count)
                            {
                                index = 0;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Error.Instance.Report(e);
                        OnResponseTimeout(new ResponseTimeoutEventArgs(Address));
                        Thread.Sleep(1000);
                    }
                    finally
                    {
                        if (IsCaching)
                        {
                            // The interval is waited after every group, so a full refresh takes
                            // about the group count times CachingIntervalMs plus the read time.
                            Thread.Sleep(CachingIntervalMs);
                        }
                        else
                        {
                            // Sleep shorter when not caching, so caching resumes promptly.
                            Thread.Sleep(500);
                        }
                    }
                }

                DeviceThreadDone.Set();
            }
        }

        /// <summary>
        /// Cuts the parameters into consecutive chunks of ReadRequestSize in their given order.
        /// </summary>
        private List<ValueInfo[]> SplitToReadRequests(ValueInfo[] parameters)
        {
            var readRequest = new List<ValueInfo[]>();
            var requestParameters = new List<ValueInfo>();

            for (var i = 0; i < parameters.Length; i++)
            {
                // i == 0 is needed because 0 % 10 is 0; without it an empty chunk would come
                // first. At i = 10, 20 and so on the filled chunk is closed and a new one started.
                if (i == 0 || ((i % ReadRequestSize) != 0))
                {
                    requestParameters.Add(parameters[i]);
                }
                else
                {
                    readRequest.Add(requestParameters.ToArray());
                    requestParameters.Clear();
                    requestParameters.Add(parameters[i]);
                }
            }

            // The last, possibly partial, chunk is added here; with 20 parameters it is the second
            // full chunk, with none it is empty.
            readRequest.Add(requestParameters.ToArray());

            return readRequest;
        }

        private void danfossFcMaster_TimedOut(object sender, ResponseTimeoutEventArgs e)
        {
            OnResponseTimeout(e);
        }

        public override ValueInfo FindValueInfo(string id)
        {
            // Throws KeyNotFoundException for an unknown id; CheckValueInfoExist tests first.
            return _parameters[id];
        }

        public override bool CheckValueInfoExist(string id)
        {
            return _parameters.ContainsKey(id);
        }

        public override Value CreateValueObject(ValueInfo valueInfo, object value)
        {
            Value val = null;
            if (valueInfo is DanfossFcValueInfo info)
            {
                val = new DanfossFcValue(info, value);
            }

            // Null when the info is not a DanfossFcValueInfo.
            return val;
        }

        public override IEnumerable<ValueInfo> ValueInfoList => _parameters.Values;

        protected void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
