/*
 * Runs La-Buss over a serial port, or over TCP when the transport factory returns a TcpIpStream.
 * Each constructor stores maximum and fallback baud rates, copies them into the LeProtMaster and
 * subscribes to its SetBaudrate event. That event then changes the speed of the open serial
 * stream. OpenAsync sets the port, creates and configures the stream, opens it synchronously and
 * then opens the master, returning an already completed task.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using ObbeNia.IO;

namespace ObbeNia.LeProt
{
    /// <summary>
    /// La-Buss communication over a COM port.
    /// </summary>
    public class LeProtCommunicator : LeProtBaseCommunicator
    {
        public const int DefaultStartBaudrate = 19200;
        const Parity DefaultParity = Parity.None;
        const int DefaultDataBits = 8;
        const StopBits DefaultStopBits = StopBits.One;
        const int DefaultMaximumBaudrate = 115200;
        /// <summary>
        /// Without explicit values the maximum is 115200 and the fallback is 19200.
        /// </summary>
        private readonly int _maximumBaudRate = DefaultMaximumBaudrate;
        private readonly int _fallbackBaudRate = DefaultStartBaudrate;

        /// <summary>
        /// Simplified constructor that sets the needed parameters.
        /// </summary>
        public LeProtCommunicator() : this(DefaultStartBaudrate)
        {
        }

        /// <summary>
        /// Constructor with maximum baudrate set from outside
        /// </summary>
        /// <param name="startBaudRate"></param>
        public LeProtCommunicator(int startBaudRate,
            int maximumBaudRate = DefaultMaximumBaudrate)
            : this(startBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits, 
                maximumBaudRate)
        {
        }

        /// <summary>
        /// Constructor with fallback baudrate set from outside
        /// </summary>
        /// <param name="startBaudRate"></param>
        /// <param name="fallbackBaudRate"></param>
        public LeProtCommunicator(int startBaudRate, 
            int fallbackBaudRate,
            int maximumBaudRate = DefaultMaximumBaudrate)
            : this(startBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits,
                fallbackBaudRate, maximumBaudRate)
        {
        }

        /// <summary>
        /// Full constructor to set up the Communicator.
        /// </summary>
        /// <param name="startBaudRate"></param>
        /// <param name="parity"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="maximumBaudRate"></param>
        public LeProtCommunicator(int startBaudRate,
            Parity parity, byte dataBits, StopBits stopBits,
            int maximumBaudRate = DefaultMaximumBaudrate)
            : base(new TransportConfigCom(startBaudRate, parity, dataBits, stopBits))
        {
            _maximumBaudRate = maximumBaudRate;
            // In this overload the fallback rate equals the start rate.
            _fallbackBaudRate = startBaudRate;

            SetLeProtMasterBaudRates();
        }

        /// <summary>
        /// Full constructor to set up the Communicator.
        /// </summary>
        /// <param name="startBaudRate"></param>
        /// <param name="parity"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="fallbackBaudRate"></param>
        /// <param name="maximumBaudRate"></param>
        public LeProtCommunicator(int startBaudRate,
            Parity parity, byte dataBits, StopBits stopBits,
            int fallbackBaudRate, int maximumBaudRate = DefaultMaximumBaudrate)
            : base(new TransportConfigCom(startBaudRate, parity, dataBits, stopBits))
        {
            _maximumBaudRate = maximumBaudRate;
            _fallbackBaudRate = fallbackBaudRate;

            SetLeProtMasterBaudRates();
        }

        public LeProtCommunicator(ITransportConfig transportConfig)
            : base(transportConfig)
        {
            // Keeps the default maximum and fallback rates.
            SetLeProtMasterBaudRates();
        }

        public LeProtCommunicator(ITransportConfig transportConfig, int fallbackBaudRate)
            : base(transportConfig)
        {
            _fallbackBaudRate = fallbackBaudRate;
            SetLeProtMasterBaudRates();
        }

        private void SetLeProtMasterBaudRates()
        {
            LeProtMaster.MaximumBaudrate = _maximumBaudRate;
            LeProtMaster.FallbackBaudrate = _fallbackBaudRate;

            // Each constructor calls this once, so the handler is attached once per instance.
            LeProtMaster.SetBaudrate += SetBaudrate;
        }

        private void SetBaudrate(object sender, SetBaudrateEventArgs e)
        {
            // Baud-rate requests are ignored for streams that are not serial, such as TCP.
            var baudRateStream = TransportStream as SerialStream;
            if (baudRateStream != null)
            {
                baudRateStream.BaudRate = e.BaudRate;
            }
        }

        public override Task OpenAsync(string port, CancellationToken token)
        {
            // Calling it again while open does nothing, even for a different port.
            if (IsOpen)
                return Task.CompletedTask;

            // Writes the port into the shared configuration that the base class also uses for its
            // registry key and Close.
            TransportConfig.Port = port;
            TransportStream = TransportFactory.CreatePort(TransportConfig);

            var serialTransport = TransportStream as SerialStream;

            if (serialTransport != null)
            {
                serialTransport.RtsEnable = true;
                if (serialTransport.CanTimeout)
                {
                    // Timeouts are applied before opening so that the master's first reads already
                    // use them.
                    serialTransport.ReadTimeout = ResponseTimeout;
                    serialTransport.WriteTimeout = ResponseTimeout;
                }

                Trace.WriteLine("Opening " + TransportConfig.Port);
                serialTransport.Open();
                LeProtMaster.Open(TransportStream, serialTransport?.BaudRate ?? 0, port);
            }
            else
            {
                // For a stream that is neither serial nor TCP, nothing is opened and the returned
                // task still completes successfully.
                var tcpIpTransport = TransportStream as TcpIpStream;
                if (tcpIpTransport != null)
                {
                    tcpIpTransport.Open(token);
                    LeProtMaster.Open(TransportStream, 0, port);
                }
            }

            return Task.CompletedTask;
        }
    }
}
