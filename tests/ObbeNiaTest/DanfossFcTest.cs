using System;
using System.IO;
using System.Linq;
using System.Threading;
using FcDriveStub;
using Ixnemex.Core.Data;
using ObbeNia;
using ObbeNia.DanfossFc;
using Xunit;

namespace ObbeNiaTest
{
    /// <summary>
    /// DanfossFcCommunicator on the slave side of a pseudo-terminal, with the FC drive stand-in on the master side.
    /// </summary>
    public class DanfossFcTest
    {
        /// <summary>
        /// The arguments give the parameter number, the index and a divisor. Ramp's raw -250 reads
        /// as -2.5.
        /// </summary>
        private static readonly DanfossFcValueInfo Speed = new DanfossFcValueInfo("speed", 102, 0, DanfossFcValueInfo.DataType.Unsigned16, 1);
        private static readonly DanfossFcValueInfo Ramp = new DanfossFcValueInfo("ramp", 341, 2, DanfossFcValueInfo.DataType.Integer32, 100);
        private static readonly DanfossFcValueInfo Name = new DanfossFcValueInfo("name", 15, 40, DanfossFcValueInfo.DataType.TextString, 1);

        private static void WithDrive(Action<FcDrive, DanfossFcCommunicator, DanfossFcDevice> test, int deviceAddress = 1, int responseTimeout = 1000)
        {
            using var drive = new FcDrive(1);
            drive.SetNumeric(102, 0, 1500);
            drive.SetNumeric(341, 2, -250);
            drive.SetText(15, 40, "FC-302");
            var communicator = new DanfossFcCommunicator { ResponseTimeout = responseTimeout };
            DanfossFcDevice device = null;
            try
            {
                communicator.Open(drive.PortName);
                device = (DanfossFcDevice)communicator.CreateDevice(deviceAddress, new ValueInfo[] { Speed, Ramp, Name });
                test(drive, communicator, device);
            }
            finally
            {
                // device is still null if Open or CreateDevice threw.
                device?.Disconnect();
                communicator.Close();
            }
        }

        /// <summary>
        /// Each read is forced, and the contents come back in the order of infos.
        /// </summary>
        private static object[] Read(DanfossFcDevice device, params ValueInfo[] infos) =>
            device.ReadValues(infos, true, null).Select(v => v.Content).ToArray();

        [Fact]
        public void ReadValuesGivesScaledNumbersAndText()
        {
            WithDrive((drive, communicator, device) =>
            {
                Assert.Equal(new object[] { 1500.0, -2.5, "FC-302" }, Read(device, Speed, Ramp, Name));

                // Beyond a word, the drive answers with the double-word reply code.
                drive.SetNumeric(341, 2, 123456);
                // 123456 / 100 is 1234.56.
                Assert.Equal(new object[] { 1234.56 }, Read(device, Ramp));
            });
        }

        [Fact]
        public void ARefusedReadKeepsTheCachedValueAndTheStatus()
        {
            WithDrive((drive, communicator, device) =>
            {
                // The control word is set before the good read, so the status captured here is the
                // one a refused reply must leave alone.
                device.ControlWord = 0x047F;
                Read(device, Speed);
                var statusWord = device.StatusWord;

                // Text where a number is asked for: the drive answers that it cannot perform it.
                drive.SetText(102, 0, "x");

                // The refused read gives the last good 1500 rather than an error.
                Assert.Equal(new object[] { 1500.0 }, Read(device, Speed));
                Assert.Equal(statusWord, device.StatusWord);
            });
        }

        [Fact]
        public void WrittenNumberAndShortTextReadBackEqual()
        {
            WithDrive((drive, communicator, device) =>
            {
                device.WriteValues(new Value[] { new DanfossFcValue(Ramp, -12.5), new DanfossFcValue(Name, "FC1") }, null);

                // -12.5 times the divisor of 100 is stored as -1250.
                Assert.Equal(-1250, drive.GetNumeric(341, 2));
                Assert.Equal(new object[] { -12.5, "FC1" }, Read(device, Ramp, Name));
            });
        }

        [Fact]
        public void PollingRaisesValueChangedWhenTheDriveValueChanges()
        {
            WithDrive((drive, communicator, device) =>
            {
                // The semaphore counts matching changes, so each Wait needs its own event.
                using var seen = new SemaphoreSlim(0);
                var wanted = 1500.0;
                device.ValueChanged += (sender, e) =>
                {
                    if (e is ValueChangedEventArgs args && args.ChangedValue.Information == Speed && Equals(args.ChangedValue.Content, wanted))
                    {
                        seen.Release();
                    }
                };

                device.Connect(CancellationToken.None);
                Assert.True(device.IsConnected);
                Assert.True(seen.Wait(5000));
                // wanted changes before the drive value does, so the 1600 event cannot be filtered
                // out.
                wanted = 1600.0;
                drive.SetNumeric(102, 0, 1600);
                Assert.True(seen.Wait(5000));

                device.Disconnect();
                Assert.False(device.IsConnected);
                // WithDrive's finally calls Disconnect and Close again, so a second call must not
                // throw.
                communicator.Close();
                Assert.False(communicator.IsOpen);
            });
        }

        [Fact]
        public void ControlWordAndReferenceReachTheDriveAndStatusAndSpeedComeBack()
        {
            WithDrive((drive, communicator, device) =>
            {
                device.ControlWord = 0x047F;
                device.ReferenceValuePercent = 50;

                // The drive ramps 25 % a telegram, so the second read finds it at the reference.
                Read(device, Speed);
                Assert.Equal(25, device.ActualSpeedPercent);
                Read(device, Speed);

                Assert.Equal(0x047F, drive.ControlWord);
                // A 50 % reference reaches the drive as 8192, so 100 % would be 16384.
                Assert.Equal(8192, drive.Reference);
                Assert.Equal(50, device.ActualSpeedPercent);
                Assert.Equal(0x0F07, device.StatusWord);
            });
        }

        [Fact]
        public void ReadWhereNoDriveAnswersRaisesResponseTimeout()
        {
            WithDrive((drive, communicator, device) =>
            {
                var timeouts = 0;
                device.ResponseTimeout += (sender, e) => timeouts++;
                // With no retries, one read gives exactly one timeout.
                device.TransmitRetries = 0;

                // ReadValues gives an empty result, while ReadValueAsDouble throws for the same
                // missing reply.
                Assert.Empty(device.ReadValues(new ValueInfo[] { Speed }, true, null));
                Assert.Equal(1, timeouts);
                Assert.Equal(1u, device.ResponseTimeoutCount);
                Assert.Throws<CommunicationException>(() => device.ReadValueAsDouble("speed", true));
            }, deviceAddress: 2, responseTimeout: 100);
        }

        [Fact]
        public void ReadOnALineThatHasEndedRaisesResponseTimeout()
        {
            // The empty MemoryStream ends at once, which the master treats as no reply; no serial
            // line is needed.
            var master = new DanfossFcMaster();
            master.Open(new MemoryStream(), "ended");
            var device = new DanfossFcDevice(1, master, new ValueInfo[] { Speed });
            var timeouts = 0;
            device.ResponseTimeout += (sender, e) => timeouts++;

            Assert.Empty(device.ReadValues(new ValueInfo[] { Speed }, true, null));
            Assert.Equal(1, timeouts);
            master.Close();
        }
    }
}
