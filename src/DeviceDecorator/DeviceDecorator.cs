/*
 * Forwards every IDevice member to a wrapped device, so a subclass overrides only what it changes
 * and inherits the rest. Events are forwarded as well, which means a handler added through the
 * decorator is attached to the inner device and receives whatever sender the inner device passes.
 * Setters write through, so setting a property on the decorator changes the inner device's state.
 * Decorators can be stacked, and TryResolveDevice walks that chain from the outermost wrapper
 * inward to find a layer of a requested type.
 */
using System;
using System.Collections.Generic;
using ObbeNia.Behavior;
using ObbeNia.ApplicationFeatures;
using Ixnemex.Core.Data;
using Ixnemex.Device;

namespace ObbeNia.DeviceDecorator
{
	/// <summary>
	/// Most members are virtual so subclasses can intercept them; DefaultCachingIntervalMs and
	/// ResendValueUpdates are not virtual and always forward.
	/// </summary>
	public class DeviceDecorator<TDevice> : IDevice, IDeviceDecorator where TDevice : IDevice
	{
		public DeviceDecorator(TDevice decorateDevice)
		{
			DecoratedDevice = decorateDevice;
		}

		public TDevice DecoratedDevice { get; }

		/// <summary>
		/// The explicit implementation lets the chain walk see the wrapped device as IDevice
		/// without knowing TDevice.
		/// </summary>
		IDevice IDeviceDecorator.DecoratedDevice
		{
			get => DecoratedDevice;
		}

		/// <summary>
		/// Returns the first layer that is an RDevice, starting with this decorator, or null.
		/// Example: for A wrapping B wrapping plain device C, asking for C's type checks A, then B,
		/// then C, and the walk stops there because C is not itself a decorator.
		/// </summary>
		public RDevice TryResolveDevice<RDevice>() where RDevice : class, IDevice
		{
			IDeviceDecorator dec = this;
			var device = this as RDevice;

			// The loop ends on a match or once the latest inner layer is not a decorator, so an
			// undecorated inner device is checked but never walked further.
			while (device == null && dec != null)
			{
				device = dec.DecoratedDevice as RDevice;
				dec = dec.DecoratedDevice as IDeviceDecorator;
			}

			return device;
		}

		/// <summary>
		/// Add and remove go straight to the inner device; the decorator keeps no handler list, so
		/// a removal must pass the same delegate that was added.
		/// </summary>
		public virtual event EventHandler<EventArgs> ValueChanged
		{
			add => DecoratedDevice.ValueChanged += value;
			remove => DecoratedDevice.ValueChanged -= value;
		}

		public virtual event EventHandler<ResponseTimeoutEventArgs> ResponseTimeout
		{
			add => DecoratedDevice.ResponseTimeout += value;
			remove => DecoratedDevice.ResponseTimeout -= value;
		}
		

		public virtual bool IsConnected => DecoratedDevice.IsConnected;
		public virtual IEnumerable<ValueInfo> ValueInfoList => DecoratedDevice.ValueInfoList;

		/// <summary>
		/// Subclasses that override only the getter or only the setter still share the inner
		/// device's single stored value.
		/// </summary>
		public virtual IParameterValueUpdateStrategy ValueUpdateStrategy
		{
			get => DecoratedDevice.ValueUpdateStrategy;
			set => DecoratedDevice.ValueUpdateStrategy = value;
		}

		public virtual int Address => DecoratedDevice.Address;
		public virtual bool IsCaching => DecoratedDevice.IsCaching;
		public virtual bool IsKeepingAliveOrCaching => DecoratedDevice.IsKeepingAliveOrCaching;

		public virtual int CachingIntervalMs
		{
			get => DecoratedDevice.CachingIntervalMs;
			set => DecoratedDevice.CachingIntervalMs = value;
		}

		public virtual int KeepAliveIntervalMs
		{
			get => DecoratedDevice.KeepAliveIntervalMs;
			set => DecoratedDevice.KeepAliveIntervalMs = value;
		}

		public virtual bool ReadAfterWrite
		{
			get => DecoratedDevice.ReadAfterWrite;
			set => DecoratedDevice.ReadAfterWrite = value;
		}

		public virtual int ConnectTimeOutMs
		{
			get => DecoratedDevice.ConnectTimeOutMs;
			set => DecoratedDevice.ConnectTimeOutMs = value;
		}

		public virtual IDeviceApplicationFeatures ApplicationFeatures
		{
			get => DecoratedDevice.ApplicationFeatures;
			set => DecoratedDevice.ApplicationFeatures = value;
		}
		
		public virtual ProductInformation ProductInformation
		{
			get => DecoratedDevice.ProductInformation;
			set => DecoratedDevice.ProductInformation = value;
		}
		public virtual bool IsReady => DecoratedDevice.IsReady;

		public int DefaultCachingIntervalMs => DecoratedDevice.DefaultCachingIntervalMs;

		public virtual bool CheckValueInfoExist(string id) => DecoratedDevice.CheckValueInfoExist(id);

		public virtual void Connect(System.Threading.CancellationToken token, IProgress<int> progress, Device.DeviceInformationCheckCallback deviceInformationCheckCallback) =>
			DecoratedDevice.Connect(token, progress, deviceInformationCheckCallback);

		public virtual void Disconnect() => DecoratedDevice.Disconnect();

		public virtual ValueInfo FindValueInfo(string id) => DecoratedDevice.FindValueInfo(id);

		public virtual Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress = null) =>
			DecoratedDevice.ReadValues(valueInfos, forceRead, progress);

		public virtual void WriteValues(Value[] values, IProgress<int> progress) => DecoratedDevice.WriteValues(values, progress);

		public virtual Value CreateValueObject(ValueInfo valueInfo, object value) => DecoratedDevice.CreateValueObject(valueInfo, value);
		public void ResendValueUpdates() => DecoratedDevice.ResendValueUpdates();
	}
}
