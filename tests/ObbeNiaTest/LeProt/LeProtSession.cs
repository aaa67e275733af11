using System;
using System.IO;
using System.Threading;
using LaBussDeviceStub;
using ObbeNia;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;

namespace ObbeNiaTest.LeProt
{
    /// <summary>
    /// A La-Buss stand-in of its own name and port, and device 1 connected to it through
    /// CreateCommunicator over loopback. Dispose disconnects, closes and deletes the parameter file.
    /// </summary>
    internal sealed class LeProtSession : IDisposable
    {
        /// <summary>
        /// CreateCommunicator and Close share a static cache without locking, and test classes run
        /// in parallel.
        /// </summary>
        private static readonly object CacheLock = new object();

        public LeProtSession(IxnemexInfoDefs.SoftFeatures softFeatures)
        {
            Stub = new LaBussDevice("T" + Guid.NewGuid().ToString("N"), softFeatures);
            lock (CacheLock)
            {
                Communicator = LeProtBaseCommunicator.CreateCommunicator(new TransportConfigWifi(null, null, Stub.EndPoint));
            }
            Communicator.Open(Stub.EndPoint.ToString());
            Device = (LeProtDevice)Communicator.CreateDevice(1);
            Device.CachingIntervalMs = 5;
            Device.Connect(CancellationToken.None);
        }

        public LaBussDevice Stub { get; }

        public LeProtBaseCommunicator Communicator { get; }

        public LeProtDevice Device { get; }

        public void Dispose()
        {
            try
            {
                var dataFile = Device.DataFileName;
                Device.Disconnect();
                File.Delete(dataFile);
            }
            finally
            {
                lock (CacheLock)
                {
                    Communicator.Close();
                }
                Stub.Dispose();
            }
        }
    }
}
