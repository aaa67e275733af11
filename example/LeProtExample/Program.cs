/*
 * Drives one device through a LeProt communicator in the order the calls need. The communicator is
 * built from a transport configuration aimed at the LaBussDevice's endpoint and opened. Only then
 * is a device at address 1 created on it and connected, before any value is read or written. The
 * nested try/finally blocks undo these steps in reverse order, and the using block disposes the
 * LaBussDevice last.
 */
using System;
using System.Threading;
using LaBussDeviceStub;
using ObbeNia;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;

namespace LeProtExample
{
    /// <summary>
    /// Connects to device 1 of a La-Buss device stand-in on a loopback port, prints its parameters,
    /// writes one value and reads it back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            using (var stub = new LaBussDevice("ExampleDevice", IxnemexInfoDefs.SoftFeatures.FullBuffer))
            {
                var communicator = LeProtBaseCommunicator.CreateCommunicator(new TransportConfigWifi(null, null, stub.EndPoint));
                try
                {
                    communicator.Open(stub.EndPoint.ToString());
                    var device = communicator.CreateDevice(1);
                    try
                    {
                        device.Connect(CancellationToken.None);
                        foreach (var info in device.ValueInfoList)
                        {
                            Console.WriteLine($"{info.Id} = {device.ReadValueAsString(info)}");
                        }

                        device.WriteValueAsDouble("Ctrl.Temp", 23.4);
                        Console.WriteLine($"Ctrl.Temp written as 23.4, read back as {device.ReadValueAsString("Ctrl.Temp", true)}");
                    }
                    finally
                    {
                        // Runs even when Connect, a read or the write throws, so the device is
                        // always disconnected before the communicator is closed.
                        device.Disconnect();
                    }
                }
                finally
                {
                    communicator.Close();
                }
            }
        }
    }
}
