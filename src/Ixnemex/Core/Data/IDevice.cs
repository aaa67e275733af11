/*
 * Gathers a device's contract: its events, its connection state, the timing of caching and
 * keep-alive, descriptive data and value access. ReadValues turns ValueInfos into Values, and
 * WriteValues sends Values that CreateValueObject can build from a ValueInfo and an object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixnemex.Device;
using ObbeNia;
using ObbeNia.ApplicationFeatures;
using ObbeNia.Behavior;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// A device on a communication line: its values, their reading and writing, and its connection.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Declared with plain EventArgs so that one event can carry ValueChangedEventArgs,
        /// TimeChangedEventArgs or ResendUpdateEventArgs. Handlers must check the runtime type.
        /// </summary>
        event EventHandler<EventArgs> ValueChanged;

        event EventHandler<ResponseTimeoutEventArgs> ResponseTimeout;

        bool IsConnected { get; }

        IEnumerable<ValueInfo> ValueInfoList { get; }

        IParameterValueUpdateStrategy ValueUpdateStrategy { get; set; }

        int Address { get; }

        bool IsCaching { get; }

        bool IsKeepingAliveOrCaching { get; }

        int CachingIntervalMs { get; set; }

        int KeepAliveIntervalMs { get; set; }

        bool ReadAfterWrite { get; set; }

        int ConnectTimeOutMs { get; set; }

        IDeviceApplicationFeatures ApplicationFeatures { get; set; }

        ProductInformation ProductInformation { get; set; }

        bool IsReady { get; }

        int DefaultCachingIntervalMs { get; }

        bool CheckValueInfoExist(string id);

        void Connect(CancellationToken token, IProgress<int> progress, ObbeNia.Device.DeviceInformationCheckCallback deviceInformationCheckCallback);

        void Disconnect();

        ValueInfo FindValueInfo(string id);

        Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress = null);

        void WriteValues(Value[] values, IProgress<int> progress);

        Value CreateValueObject(ValueInfo valueInfo, object value);

        void ResendValueUpdates();
    }
}
