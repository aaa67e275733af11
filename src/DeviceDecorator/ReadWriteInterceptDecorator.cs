/*
 * Wraps a device so callers can hook named actions around reads and writes, matched by value id.
 * ReadValues runs pre-read hooks on the requested infos, reads through the inner device and runs
 * post-read hooks on the results. WriteValues runs pre-write hooks on all values, writes only
 * those with content and runs post-write hooks on every info passed in. While it has subscribers,
 * the decorator also listens to the inner device's change events, so pushed values pass through
 * post-read hooks before they reach its own listeners.
 */
using Ixnemex.Common.Extensions;
using Ixnemex.Core.Data;
using Ixnemex.Device;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObbeNia.DeviceDecorator
{
	public class ReadWriteInterceptDecorator<TDevice> : DeviceDecorator<TDevice> where TDevice : Device
	{
		public ReadWriteInterceptDecorator(TDevice decoratedDevice) : base(decoratedDevice)
		{
		}

		/// <summary>
		/// Mirrors the number of handlers in _innerValueChanged, so the inner event is subscribed
		/// on the first add and unsubscribed once the last handler leaves.
		/// </summary>
		private int _innerValueListenerCount = 0;
		private event EventHandler<EventArgs> _innerValueChanged;

		public override event EventHandler<EventArgs> ValueChanged
		{
			add
			{
				lock (this)
				{ 
					// Only the first subscriber hooks the inner event; later ones join the local
					// delegate, so the inner device sees a single handler however many listeners
					// there are.
					if(_innerValueListenerCount == 0)
					{
						base.ValueChanged += ReadWriteInterceptDecorator_ValueChanged;
					}

					_innerValueListenerCount++;
					_innerValueChanged += value;
				}
			}
			remove
			{
				lock (this)
				{
					// Removing when nothing is attached does nothing, which keeps the count from
					// going negative. The count is that of the listeners still attached, so removing
					// one that is not attached changes nothing.
					if (_innerValueListenerCount > 0)
					{
						_innerValueChanged -= value;
						// The invocation list counts duplicates, e.g. adding handler h twice gives
						// 2 and one remove of h leaves 1.
						_innerValueListenerCount = _innerValueChanged?.GetInvocationList().Length ?? 0;

						if (_innerValueListenerCount == 0)
						{
							base.ValueChanged -= ReadWriteInterceptDecorator_ValueChanged;
						}
					}
				}
			}
		}

		private void ReadWriteInterceptDecorator_ValueChanged(object sender, EventArgs e)
		{
			// Copied to a local so that a concurrent remove between the null check and the call
			// cannot leave a null delegate to invoke.
			var listeners = _innerValueChanged;
			if (listeners != null)
			{
				if (e is ValueChangedEventArgs valueChanged)
				{
					// When a post-read hook exists for this id, the hook runs on a new Value built
					// from the event's info and content, and listeners get args wrapping that
					// Value; otherwise the original args pass through unchanged.
					if (HasAnyActions(_postReadActions, valueChanged.ChangedValue.Information.Id))
					{
						Value value = new Value(valueChanged.ChangedValue.Information, valueChanged.ChangedValue.Content);
						RunActions(_postReadActions, new Dictionary<string, Value>() { [value.Information.Id] = value });
						listeners(sender, new ValueChangedEventArgs(value));
					}
					else
						listeners(sender, e);
				}
				else if (e is TimeChangedEventArgs timeChanged)
				{
					// Time-change events get the same handling; args of any other type are not
					// forwarded to listeners.
					if (HasAnyActions(_postReadActions, timeChanged.ChangedValue.Information.Id))
					{
						Value value = new Value(timeChanged.ChangedValue.Information, timeChanged.ChangedValue.Content);
						RunActions(_postReadActions, new Dictionary<string, Value>() { [value.Information.Id] = value });
						listeners(sender, new TimeChangedEventArgs(value));
					}
					else
						listeners(sender, e);
				}
			}
		}

		/// <summary>
		/// Each map holds at most one action per value id, and registering again under the same id
		/// replaces the earlier action.
		/// </summary>
		private IDictionary<string, Action<ValueInfo>> _preReadActions = new Dictionary<string, Action<ValueInfo>>();
		private IDictionary<string, Action<Value>> _postReadActions = new Dictionary<string, Action<Value>>();
		private IDictionary<string, Action<Value>> _preWriteActions = new Dictionary<string, Action<Value>>();
		private IDictionary<string, Action<ValueInfo>> _postWriteActions = new Dictionary<string, Action<ValueInfo>>();

		public override Value[] ReadValues(IEnumerable<ValueInfo> valueInfos, bool forceRead, IProgress<int> progress = null)
		{
			RunActions(_preReadActions, valueInfos);
			var values = base.ReadValues(valueInfos, forceRead, progress);
			// ToDictionary throws ArgumentException if two returned values share an id.
			RunActions(_postReadActions, values.ToDictionary(v => v.Information.Id));
			return values;
		}

		public override void WriteValues(Value[] values, IProgress<int> progress)
		{
			RunActions(_preWriteActions, values.ToDictionary(v => v.Information.Id));

			//Write the none nullvalues instead
			var valuesWithContent = values.Where(v => v.Content != null).ToArray();
			// Pre-write hooks saw every value, including those with null content, but only values
			// with content reach the device.
			base.WriteValues(valuesWithContent, progress);
			
			// Post-write hooks get every info passed in, also those whose value was filtered out
			// for null content.
			RunActions(_postWriteActions, values.Select(v => v.Information));
		}

		private static bool HasAnyActions(IDictionary<string, Action<Value>> actions, string valueId) => actions.ContainsKey(valueId);

		/// <summary>
		/// Joins values to actions by id, so an action runs only for ids present in both maps; ids
		/// without an action and actions without a value are skipped.
		/// </summary>
		private static void RunActions(IDictionary<string, Action<Value>> actions, IDictionary<string, Value> values)
			=> values.Join(actions, kv => kv.Key, kv => kv.Key, (o, i) => new { Fun = i.Value, Arg = o.Value })
			.Iterate(x => x.Fun(x.Arg));

		/// <summary>
		/// The outer sequence may repeat an id, in which case its action runs once per occurrence.
		/// </summary>
		private static void RunActions(IDictionary<string, Action<ValueInfo>> actions, IEnumerable<ValueInfo> values)
			=> values.Join(actions, outer => outer.Id, inner => inner.Key, (outer, inner) => new { Fun = inner.Value, Arg = outer })
			.Iterate(x => x.Fun(x.Arg));

		/// <summary>
		/// name is the value id the action is matched against.
		/// </summary>
		public void PreReadValueAction(string name, Action<ValueInfo> operation) => _preReadActions[name] = operation;
		public void PostReadValueAction(string name, Action<Value> operation) => _postReadActions[name] = operation;
		public void PreWriteValueAction(string name, Action<Value> operation) => _preWriteActions[name] = operation;
		public void PostWriteValueAction(string name, Action<ValueInfo> operation) => _postWriteActions[name] = operation;
	}
}
