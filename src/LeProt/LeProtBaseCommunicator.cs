/*
 * Keeps one LeProt communicator per port name in a static registry and hands back the same
 * instance on later requests. CreateCommunicator builds a LeProtCommunicator for COM and Wifi
 * configurations and otherwise asks the registered providers. Each communicator owns a
 * LeProtMaster to which devices are attached. Close detaches a device and, once the master reports
 * none left, closes the master and stream and removes the port from the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ixnemex.Core.Data;

namespace ObbeNia.LeProt
{
    /// <summary>
    /// Generic LeProt Communicator
    /// </summary>
    public abstract class LeProtBaseCommunicator : Communicator
    {
        protected const int DefaultResponseTimeout = 1000; //in ms

        /// <summary>
        /// Keyed by ITransportConfig.Port, so a second request for the same port reuses the
        /// instance.
        /// </summary>
        private static Dictionary<string, LeProtBaseCommunicator> _communicators =
            new Dictionary<string, LeProtBaseCommunicator>();

        private static List<ICommunicatorProvider> _communicatorProviders = new List<ICommunicatorProvider>();

        public readonly LeProtMaster LeProtMaster;
        protected readonly ITransportConfig TransportConfig;
        protected Stream TransportStream;

        public static void Add(ICommunicatorProvider communicatorProvider)
        {
            // Providers are deduplicated by Name, so the first one registered under a name wins.
            if (!_communicatorProviders.Any(c => c.Name == communicatorProvider.Name))
            {
                _communicatorProviders.Add(communicatorProvider);
            }
        }

        #region Communicator members

        // ReSharper disable once InconsistentNaming
        private int _responseTimeout = DefaultResponseTimeout;
        
        /// <summary>
        /// Set or get the timeout value for reading or writing a single byte.
        /// Timeout only work if TransportStream.CanTimeout==true
        /// </summary>
        public override int ResponseTimeout
        {
            get { return _responseTimeout; }
            set
            {
                // Negative values are rejected.
                if (value < 0)
                    throw new ArgumentOutOfRangeException("Invalid timeout value.");
                // The value is pushed to the stream only when it supports timeouts. Failures there
                // are swallowed, and the value is still stored for OpenAsync to use.
                if (TransportStream != null && TransportStream.CanTimeout)
                {
                    // Fails on Orange Pi
                    try
                    {
                        TransportStream.ReadTimeout = value;
                        TransportStream.WriteTimeout = value;
                    }
                    catch
                    {
                    }
                }

                _responseTimeout = value;
            }
        }

        /// <summary>
        /// Is the connection opened
        /// </summary>
        public override bool IsOpen => LeProtMaster.IsOpen;

        public static LeProtBaseCommunicator CreateCommunicator(ITransportConfig transportConfig,
            bool useLeprotExtLength = false)
        {
            // Uses 19200 as the fallback baud rate.
            return CreateCommunicator(transportConfig, 19200, useLeprotExtLength);
        }

        public static LeProtBaseCommunicator CreateCommunicator(ITransportConfig transportConfig, int fallbackBaudRate,
            bool useLeprotExtLength = false)
        {
            // A cached communicator is returned unchanged, so a different fallbackBaudRate or
            // useLeprotExtLength has no effect on it.
            if (_communicators.ContainsKey(transportConfig.Port))
                return _communicators[transportConfig.Port];

            LeProtBaseCommunicator communicator = null;
            if (transportConfig is TransportConfigCom)
            {
                communicator = new LeProtCommunicator(transportConfig, fallbackBaudRate);
            }
            else if (transportConfig is TransportConfigWifi)
            {
                communicator = new LeProtCommunicator(transportConfig, fallbackBaudRate);
            }
            else
            {
                // Every provider is asked, and the last non-null answer replaces earlier ones. An
                // answer not derived from LeProtBaseCommunicator turns into null through the as
                // cast.
                foreach (var item in _communicatorProviders)
                {
                    var provided = item.CreateCommunicator(transportConfig);
                    if (provided != null)
                    {
                        communicator = provided as LeProtBaseCommunicator;
                    }
                }
            }

            if (communicator != null)
            {
                // The extended-length flag is set only when a new communicator is created.
                communicator.LeProtMaster.LeProtExtendedLengthSuppoort = useLeprotExtLength;
                _communicators.Add(transportConfig.Port, communicator);

                return communicator;
            }
            
            throw new Exception("Transport not supported");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected LeProtBaseCommunicator(ITransportConfig transportConfig)
        {
            TransportConfig = transportConfig;
            LeProtMaster = new LeProtMaster();
        }

        /// <summary>
        /// Create a new Device (which is a SlaveComponent).
        /// </summary>
        /// <param name="address"></param>
        /// <param name="valueInfos"></param>
        /// <returns></returns>
        public override Device CreateDevice(int address, ValueInfo[] valueInfos)
        {
            var slaveComponent = new LeProtDevice(address, LeProtMaster);
            LeProtMaster.AddDevice(slaveComponent);
            return slaveComponent;
        }

        public Device CreateDevice(string address, ValueInfo[] valueInfos)
        {
            // int.Parse throws on a non-numeric address.
            return CreateDevice(int.Parse(address), valueInfos);
        }
        
        /// <summary>
        /// Closes the LeProtMaster connection and removes the SlaveComponents.
        /// </summary>
        public override void Close(IDevice device)
        {
            Trace.WriteLine(@"Closing " + TransportConfig.Port);
            // The transport is torn down only when RemoveDevice returns 0. Unregistering the port
            // lets a later CreateCommunicator build a fresh instance.
            if (LeProtMaster.RemoveDevice(device) == 0)
            {
                LeProtMaster.Close();
                this.TransportStream?.Close();
                _communicators.Remove(TransportConfig.Port);
            }
        }

        public override void Close()
        {
            Close(null);
        }

        #endregion
    }
}
