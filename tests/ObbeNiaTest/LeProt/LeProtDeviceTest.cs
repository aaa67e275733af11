/*
 * Connects to a stub La-Buss device through LeProtSession and checks what the device makes of it.
 * On first connect the parameter definitions come from the stub, and on reconnect they come from
 * the saved parameter file with no new upload. Scaled numbers, text and toggles are read and
 * written, change events arrive, a baud rate switch happens at connect, and unknown ids and
 * addresses are refused. AssertDefinitions is the shared yardstick, comparing every parameter's
 * type, index, size and scaled limits with the stub's task table.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Ixnemex.Core.Data;
using ObbeNia;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;
using Xunit;

namespace ObbeNiaTest.LeProt
{
    public class LeProtDeviceTest
    {
        [Theory]
        [InlineData(IxnemexInfoDefs.SoftFeatures.FullBuffer, "Full buffer use")]
        [InlineData(IxnemexInfoDefs.SoftFeatures.Upload2, "Fast download")]
        public void ConnectGetsTheStandInsDefinitionsAndNextTimeLoadsThemFromTheParameterFile(IxnemexInfoDefs.SoftFeatures features, string featureName)
        {
            using var session = new LeProtSession(features);
            var device = session.Device;
            AssertDefinitions(session);
            // Information is a NUL-separated list of key=value items; the item keyed 20 holds the
            // soft feature bits in hex, and decoding them must name exactly the one feature the
            // session started with.
            var softFeatures = device.Information.Split('\0').Single(i => i.StartsWith("20=")).Substring(3);
            Assert.Equal(new[] { featureName }, IxnemexInfoDefs.GetSoftFeatureItems((IxnemexInfoDefs.SoftFeatures)Convert.ToUInt32(softFeatures, 16), false).Select(f => f.Item1));

            AssertReconnectLoadsTheParameterFile(session);
        }

        [Fact]
        public void ConnectLoadsAParameterFileThatSaysBcdEncodedFalse()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);
            var device = session.Device;
            // Each parameter element in the saved file gets a bcdencoded element set to false, so
            // the reconnect has to parse it and still produce the stub's definitions.
            var file = XDocument.Load(device.DataFileName);
            foreach (var parameter in file.Descendants("parameters").Elements())
            {
                parameter.Add(new XElement("bcdencoded", "false"));
            }
            file.Save(device.DataFileName);

            AssertReconnectLoadsTheParameterFile(session);
        }

        [Fact]
        public void ReadsScaledNumbersTextAndTogglesWritesAndReportsChanges()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);
            var device = session.Device;
            Value changed = null;
            using var change = new ManualResetEventSlim();
            device.ValueChanged += (sender, e) =>
            {
                // Only a negative Ctrl.Temp releases the wait, so reports of the starting positive
                // value are ignored.
                if (e is ValueChangedEventArgs args && args.ChangedValue.Information.Id == "Ctrl.Temp" && args.ChangedValue.ToDouble() < 0)
                {
                    changed = args.ChangedValue;
                    change.Set();
                }
            };

            // Reads return the stub's raw values divided by each parameter's scale, the same rule
            // AssertDefinitions applies to the limits.
            Assert.Equal(21.5, device.ReadValueAsDouble("Ctrl.Temp"));
            Assert.Equal(0.29, device.ReadValueAsDouble("Ctrl.Gain"));
            Assert.Equal("On", device.ReadValueAsString("Ctrl.Pump"));
            Assert.Equal(1.5, device.ReadValueAsDouble("Info.Ratio"));
            Assert.Equal("Pump A", device.ReadValueAsString("Info.Label"));

            // 0.57 * 100 is 56.99999999999999: rounded, not cut, to 57.
            device.WriteValueAsDouble("Ctrl.Gain", 0.57);
            device.WriteValueAsString("Ctrl.Pump", "Off");
            device.WriteValueAsString("Info.Label", "Pump B");
            // Ctrl.Gain holds one raw byte at scale 100, so 0.57 is stored as 57 and reads back as
            // 0.57.
            Assert.Equal(new byte[] { 57 }, session.Stub.GetValue("Ctrl.Gain"));
            Assert.Equal(0.57, device.ReadValueAsDouble("Ctrl.Gain"));
            Assert.Equal("Off", device.ReadValueAsString("Ctrl.Pump", true));
            Assert.Equal("Pump B", device.ReadValueAsString("Info.Label", true));

            // The stub changes the raw short to -123 without any read call; the device must notice
            // on its own and decode it, at Ctrl.Temp's scale of 10, to -12.3.
            session.Stub.SetValue("Ctrl.Temp", BitConverter.GetBytes((short)-123));
            Assert.True(change.Wait(5000));
            Assert.Equal(-12.3, changed.ToDouble());
        }

        [Fact]
        public void ConnectSwitchesABaudrateSwitchDeviceToTheMaximumRate()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.BaudrateSwitch);

            // A device that advertises BaudrateSwitch leaves the stub at the step for 115200 after
            // connect, and the following read shows the link still works at that rate.
            Assert.Equal(LaBussProtocol.SpeedSteps[115200], session.Stub.BaudrateStep);
            Assert.Equal(21.5, session.Device.ReadValueAsDouble("Ctrl.Temp", true));
        }

        [Fact]
        public void RefusesAnUnknownIdAndAnAddressOutsideTheBus()
        {
            using var session = new LeProtSession(IxnemexInfoDefs.SoftFeatures.None);

            Assert.Throws<CommunicationException>(() => session.Device.ReadValue("Ctrl.Missing", false));
            // CreateDevice itself refuses address 64, before any connect is tried.
            Assert.Throws<CommunicationException>(() => session.Communicator.CreateDevice(64));
        }

        private static void AssertReconnectLoadsTheParameterFile(LeProtSession session)
        {
            // Uploads counts definition transfers from the stub; an unchanged count after
            // reconnect shows the definitions were loaded from the parameter file.
            var uploads = session.Stub.Uploads;
            session.Device.Disconnect();
            session.Device.Connect(CancellationToken.None);

            Assert.Equal(uploads, session.Stub.Uploads);
            AssertDefinitions(session);
        }

        private static void AssertDefinitions(LeProtSession session)
        {
            var parameters = session.Device.Parameters;
            // Flattens the stub's tasks into one entry per parameter with the id Task.Parameter.
            // Each entry carries the task's position and the parameter's position within that
            // task, which together must form the ParameterIndex.
            var expected = session.Stub.Tasks.SelectMany((t, task) => t.Parameters.Select((p, par) => (Id: t.Name + "." + p.Name, Task: task, Par: par, p))).ToList();
            // Both id lists are sorted, so the check ignores dictionary order but still catches a
            // missing or extra id.
            Assert.Equal(expected.Select(e => e.Id).OrderBy(id => id), parameters.Keys.OrderBy(id => id));
            foreach (var (id, task, par, p) in expected)
            {
                var info = parameters[id];
                Assert.Equal(p.Type, info.DataType);
                Assert.Equal(new ParameterIndex(task, par), info.Index);
                Assert.Equal(p.Raw.Length, info.Size);
                // The cast to double comes before the division, so a Min of 5 with a Scale of 10
                // gives 0.5 and not 0.
                Assert.Equal((double)p.Min / p.Scale, info.MinValue);
                Assert.Equal((double)p.Max / p.Scale, info.MaxValue);
            }
        }
    }
}
