/*
 * Wraps a LeProtDevice in a ReadWriteInterceptDecorator and checks each kind of hook. Pre-read and
 * post-write hooks observe the id, a post-read hook rewrites the value handed back, and a
 * pre-write hook replaces the value sent. Change events must pass through the decorator, and a
 * DeviceDecorator must resolve the same device instance back out of it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixnemex.Core.Data;
using ObbeNia;
using ObbeNia.DeviceDecorator;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;
using Xunit;

namespace ObbeNiaTest.LeProt
{
    public class LeProtDecoratorTest
    {
        [Fact]
        public void HooksSeeAndChangeWhatIsReadWrittenAndReportedAndTheDeviceIsFoundInside()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);
            var decorator = new ReadWriteInterceptDecorator<LeProtDevice>(session.Device);
            var seen = new List<string>();
            decorator.PreReadValueAction("Ctrl.Temp", info => seen.Add("read " + info.Id));
            decorator.PostReadValueAction("Ctrl.Temp", value => value.Content = Math.Round((double)value.Content * 10));
            decorator.PreWriteValueAction("Ctrl.Gain", value => value.Content = 0.42);
            decorator.PostWriteValueAction("Ctrl.Gain", info => seen.Add("wrote " + info.Id));
            using var change = new ManualResetEventSlim();
            decorator.ValueChanged += (sender, e) =>
            {
                if (e is ValueChangedEventArgs args && Equals(args.ChangedValue.Content, -123d))
                    change.Set();
            };

            // Removing a listener twice leaves the others attached.
            EventHandler<EventArgs> other = (sender, e) => { };
            // Adding and then removing a handler twice must not disturb the handler attached
            // above, which the change wait at the end still needs.
            decorator.ValueChanged += other;
            decorator.ValueChanged -= other;
            decorator.ValueChanged -= other;

            // The device reads 21.5, and the post-read hook multiplies by 10 and rounds, so 215
            // comes back.
            Assert.Equal(215, decorator.ReadValueAsDouble("Ctrl.Temp", true));
            decorator.WriteValueAsDouble("Ctrl.Gain", 0.1);
            // The pre-write hook replaced 0.1 with 0.42, which the device stores as the single raw
            // byte 42 at Ctrl.Gain's scale of 100.
            Assert.Equal(new byte[] { 42 }, session.Stub.GetValue("Ctrl.Gain"));
            Assert.Equal(new[] { "read Ctrl.Temp", "wrote Ctrl.Gain" }, seen);
            // The handler waits for -123: raw -123 decodes to -12.3, and Math.Round(-12.3 * 10) is
            // -123, so the event's value has been through the post-read hook.
            session.Stub.SetValue("Ctrl.Temp", BitConverter.GetBytes((short)-123));
            Assert.True(change.Wait(5000));

            // TryResolveDevice must see through both decorator layers and return the very instance
            // the session created.
            Assert.Same(session.Device, new DeviceDecorator<IDevice>(decorator).TryResolveDevice<LeProtDevice>());
        }
    }
}
