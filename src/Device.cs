using System;
using System.Collections.Generic;
using System.Threading;
using ObbeNia.ApplicationFeatures;
using ObbeNia.Behavior;
using Ixnemex.Common.Extensions;
using Ixnemex.Core.Data;
using Ixnemex.Device;
using Microsoft.Extensions.Logging;

namespace ObbeNia
{
    public abstract class Device : IDevice
    {
        /// <summary>
        /// The callback gets the information read from the device and returns whether it matches
        /// what was expected.
        /// </summary>
        public delegate DeviceInformationResult DeviceInformationCheckCallback(object information);

        public struct DeviceInformationResult
        {
            public string ExpectedIdentifier { get; }
            public string FoundIdentifier { get; }
            public Exception InnerException { get; }
            public bool Success { get; }

            public DeviceInformationResult(bool success, string expectedIdentifier, string foundIdentifier, Exception innerException = null)
            {
                ExpectedIdentifier = expectedIdentifier;
                FoundIdentifier = foundIdentifier;
                InnerException = innerException;
                Success = success;
            }
        }

        /// <summary>
        /// One millisecond, so caching is on by default. IsCaching is true unless CachingIntervalMs
        /// is set to 0.
        /// </summary>
        public const int BaseDefaultCachingIntervalMs = 1;

        /// <summary>
        /// Value caching period - inheriting classes should set this before calling Connect if they want to do
        /// long-time caching, default value is 1 millisecond.
        /// </summary>
        private int _cachingIntervalMs = BaseDefaultCachingIntervalMs;

        private Thread deviceThread;        
        /// <summary>
        /// Volatile, because the device thread polls this flag and another thread clears it to ask
        /// the loop to stop.
        /// </summary>
        private volatile bool deviceThreadRunning;
        private int keepAliveIntervalMs;

        /// <summary>
        /// Counted only through the handler hooked up in the constructor. Connect resets it to 0.
        /// </summary>
        protected volatile uint _responseTimeoutCount;

        private readonly ILogger _log = Ixnemex.Common.Logging.ApplicationLogging.CreateLogger("Log.ObbeNia.Device");

        private IDeviceApplicationFeatures _applicationFeatures;

        private ProductInformation _productInformation;

        private bool _isReady = true;

        /// <summary>
        ///     Gets wether the device is connected or not.
        /// </summary>
        public abstract bool IsConnected { get; }

        /// <summary>
        ///     List of ValueInfo objects for all available values for the device.
        /// </summary>
        public abstract IEnumerable<ValueInfo> ValueInfoList { get; }

        /// <summary>
        ///     Absolute Minimum number of milliseconds between two device-activities.
        /// </summary>
        public virtual int DefaultCachingIntervalMs => BaseDefaultCachingIntervalMs;

        protected bool DeviceThreadRunning
        {
            get => deviceThreadRunning;
            set => deviceThreadRunning = value;
        }
        protected ManualResetEvent DeviceThreadDone { get; set; }

        /// <summary>
        ///     Occurs when the value of any ValueInfo changes on the device.
        /// </summary>
        public virtual event EventHandler<EventArgs> ValueChanged;

        /// <summary>
        ///     Occurs when the device doesn't respond in time.
        /// </summary>
        public virtual event EventHandler<ResponseTimeoutEventArgs> ResponseTimeout;

        /// <summary>
        ///     Occurs when data is sent to the device
        /// </summary>
        public virtual event EventHandler<EventArgs> Transmitted;

        /// <summary>
        ///     Occurs when a package is received from the device
        /// </summary>
        public virtual event EventHandler<EventArgs> Received;

        /// <summary>
        ///     Occurs if the communication adapter couldn't send within timeout.
        /// </summary>
        public virtual event EventHandler<EventArgs> TransmitMissed;

        /// <summary>
        ///     Address of the device on the users Profibus/Profinet/Modbus network.
        /// </summary>
        /// <returns></returns>
        public int Address { get; set; }

        /// <summary>
        ///     True if the device does any caching of parameter values.
        /// </summary>
        public bool IsCaching => _cachingIntervalMs > 0;

        /// <summary>
        ///     True if the device is keeping the connection alive automatically or caching.
        /// </summary>
        public bool IsKeepingAliveOrCaching => keepAliveIntervalMs > 0 || _cachingIntervalMs > 0;

        /// <summary>
        ///     Gets/Sets the number of milliseconds between updates in the cache thread, set to 0 to disable.
        /// </summary>
        public int CachingIntervalMs
        {
            get => _cachingIntervalMs; 
            // Negative values are clamped to 0, which turns caching off.
            set => _cachingIntervalMs = Math.Max(value, 0);
        }  

        /// <summary>
        ///     Sets/Gets the number of milliseconds between "keep-alive" messages, set to 0 to disable.
        /// </summary>
        public int KeepAliveIntervalMs
        {
            get => keepAliveIntervalMs;
            // Negative values are clamped to 0, which turns keep-alive off.
            set => keepAliveIntervalMs = Math.Max(value, 0);
        }

        /// <summary>
        ///     Gets/Sets a value that indicates whether a new value should be read after a new value have been written.
        /// </summary>
        public bool ReadAfterWrite { get; set; }

        /// <summary>
        ///     The time allowed to communicate with the device while connecting before giving up. Value is in milliseconds.
        /// </summary>
        public int ConnectTimeOutMs { get; set; } 

        /// <summary>
        ///     ApplicationFeatures that is supported by the device.
        /// </summary>
        public IDeviceApplicationFeatures ApplicationFeatures
        {
            // Created on first read with null, so this never returns null.
            get => _applicationFeatures ?? (_applicationFeatures = new DeviceApplicationFeatures(null));
            set => _applicationFeatures = value;
        }

        /// <summary>
        ///     Information about the actual Ixnemex product we are communicating with.
        /// </summary>
        public ProductInformation ProductInformation
        {
            // Created on first read, so this never returns null.
            get => _productInformation ?? (_productInformation = new ProductInformation ());
            set => _productInformation = value;
        }

        public IParameterValueUpdateStrategy ValueUpdateStrategy { get; set;  }

        /// <summary>
        ///     This property returns the response timeout (number of times the device didn't respond in the configured
        ///     ResponseTimeout time). If the communication is reliable, the ResponseTimeoutCount should remain 0.
        /// </summary>
        public uint ResponseTimeoutCount => _responseTimeoutCount;

        /// <summary>
        ///     This property returns IsReady. IsReady is true when all write-jobs to the parameter values are done either due to
        ///     sucess or timeouts.
        /// </summary>
        public bool IsReady
        {
            get { return _isReady; }
            set
            {
                if (_isReady != value) {
                    _isReady = value;
                }
            }
        }

        public bool UseHighLevelRetryLogic { get; set; }

        public Device(IParameterValueUpdateStrategy strategy)
        {
            ReadAfterWrite = false;
            ValueUpdateStrategy = strategy;
            // Every ResponseTimeout raised on this device counts itself, even when no outside
            // handler is attached.
            ResponseTimeout += Device_ResponseTimeout;
        }

        /// <summary>
        /// The finalizer only removes the device's own handler. It does not stop the device thread.
        /// </summary>
        ~Device()
        {
            ResponseTimeout -= Device_ResponseTimeout;
        }

        /// <summary>
        ///     Find information about a specific parameter.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public abstract ValueInfo FindValueInfo (String id);

        /// <summary>
        ///     Checks wether the parameter is defined on the device.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public abstract bool CheckValueInfoExist (String id);

        /// <summary>
        ///     Asynchronous connec to the device
        /// </summary>
        /// <param name="token"></param>
        /// <param name="progress"></param>
        /// <param name="deviceInformationCheckCallback"></param>
        public virtual void Connect(CancellationToken token, IProgress<int> progress, DeviceInformationCheckCallback deviceInformationCheckCallback)
        {
            _responseTimeoutCount = 0;

            // Calling Connect again while the thread runs only resets the timeout count; it does
            // not start a second thread.
            if (!DeviceThreadRunning)
            {
                StartDeviceThread();
            }
        }
        
        /// <summary>
        ///     Reads the value from the device for the specified parameters.
        /// </summary>
        /// <param name="valueInfos">The parameters to read</param>
        /// <param name="forceRead">Forces read from the device. Supposed to be overridden by inheriting classes.</param>
        /// <param name="progress"></param>
        /// <returns>The values for the specified parameters.</returns>
        public abstract Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress = null);

        /// <summary>
        ///     Writes the listed values back to the device.
        /// </summary>
        /// <param name="values">Value to write back to the Device.</param>
        /// <param name="progress"></param>
        public abstract void WriteValues(Value[] values, IProgress<int> progress);

        public virtual void ResendValueUpdates()
        { }

        /// <summary>
        ///     Creates a ParameterValue object using the <paramref name="value" />.
        /// </summary>
        /// <param name="valueInfo"></param>
        /// <param name="value">The value to put in the ParameterValue object.</param>
        /// <returns>A ParameterValue object with the passed in value.</returns>
        public abstract Value CreateValueObject(ValueInfo valueInfo, object value);
        
        /// <summary>
        ///     Disconnects from the device. Supposed to be overridden by inheriting classes.
        /// </summary>
        public abstract void Disconnect();

        protected internal abstract void DeviceThread();

        /// <summary>
        ///     Starts the Device Thread.
        /// </summary>
        protected void StartDeviceThread()
        {
            // The thread reference, not the running flag, guards the start. StopDeviceThread
            // clears it so the thread can be started again.
            if (deviceThread == null)                
            {
                DeviceThreadRunning = true;
                deviceThread = new Thread(DeviceThread);
                deviceThread.Start();
            }
        }

        /// <summary>
        ///     Stops the Device Thread.
        /// </summary>
        protected void StopDeviceThread()
        {
            DeviceThreadRunning = false;

            if (DeviceThreadDone != null)
            {
                // Waits at most 2.5 seconds. If the thread has not signalled by then, the
                // reference is dropped anyway and the old thread may still be running.
                DeviceThreadDone.WaitOne(2500);
            }
            
            // Thread should have exited by now

            deviceThread = null;
        }

        protected void OnValueChanged(Value value, bool timeOnly = false)
        {
            if (timeOnly)
            {
                // Time-only changes use their own event args type, so subscribers can tell them
                // apart from real value changes.
                RaiseEvent(ValueChanged, new TimeChangedEventArgs(value));
            }
            else
            {
                RaiseEvent(ValueChanged, new ValueChangedEventArgs(value));
            }
        }

        protected void RaiseResendUpdateEvent(IEnumerable<Value> values)
        {
            // Resent updates go out on the ValueChanged event too, each batch carrying all its
            // values.
            RaiseEvent(ValueChanged, new ResendUpdateEventArgs(values));
        }

        protected void OnResponseTimeout(ResponseTimeoutEventArgs e)
        {
            _log.LogWarning("OnResponseTimeout.");
            RaiseEvent(ResponseTimeout, e);
        }

        protected void OnTransmitted()
        {
            RaiseEvent(Transmitted, EventArgs.Empty);
        }

        protected void OnReceived()
        {
            RaiseEvent(Received, EventArgs.Empty);
        }

        protected void OnTransmitMissed()
        {
            RaiseEvent(TransmitMissed, EventArgs.Empty);
        }

        protected void RaiseEvent<TEventArgs>(EventHandler<TEventArgs> eventHandler, TEventArgs eventArgs) where TEventArgs : EventArgs
        {
            try
            {
                // Exceptions thrown by subscribers are logged to the error file instead of being
                // passed back to the device code that raised the event.
                eventHandler.Raise(this, eventArgs);
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
            }
        }

        /// <summary>
        ///     If you have a ParameterValue object with a nullable value and the value isn't set you get a NullReferenceException.
        ///     Therefore the call must be wrapped in a check if the value is there. This method do that check and return the
        ///     value. If the value is not set a Communication Exception is thrown.
        /// </summary>
        /// <param name="value">The nullable double value</param>
        /// <returns>The value of the nullable double if set.</returns>
        /// <exception cref="CommunicationException"></exception>
        public static double NullableToDouble(double? value)
        {
            if (value != null)
            {
                return (double)value;
            }

            throw new CommunicationException("Double value not set.");
        }

        private void Device_ResponseTimeout(object sender, ResponseTimeoutEventArgs e)
        {
            _responseTimeoutCount++;
        }
    }
}
