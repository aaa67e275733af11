using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixnemex.Common.Logging;
using Ixnemex.Core.Data;
using ObbeNia.IO;

namespace ObbeNia.XYModem
{
  /// <summary>
  /// Describes a communicator that uses the XYModem protocol to communicate.
  /// </summary>
  public class XYModemCommunicator : Communicator
  {
    private readonly ILogger log = ApplicationLogging.CreateLogger("Log.ObbeNia.XYModem.XYModemCommunicator");
    protected const int DefaultResponseTimeout = 1000;
    private readonly XYModemMaster _master;

    private TransportConfigCom _transportConfig;
    private Stream _transportStream;
    private ITransportFactory _transportFactory;


    /// <summary>
    /// Initializes a new instance of the <see cref="XYModemCommunicator"/> class.
    /// <param name="transportConfig">The configuration if the transport layer to use.</param>
    /// </summary>
    public XYModemCommunicator(TransportConfigCom transportConfig)
    {
      _transportConfig = transportConfig;

      // Dereferences the configuration, so a null argument fails here.
      log.LogDebug($"XYModemCommunicator constructor called "
        + $"(baudRate={_transportConfig.BaudRateAsInt}, parity={_transportConfig.Parity}, dataBits={_transportConfig.DataBits}, stopBits={_transportConfig.StopBits}).");
      _master = new XYModemMaster();
      _transportFactory = new TransportFactory();
    }

    #region Communicator.

    private int _responseTimeout = DefaultResponseTimeout;

    /// <inheritdoc/>
    public override int ResponseTimeout
    {
      get => _responseTimeout;
      set
      {
        if (value < 0)
          throw new ArgumentOutOfRangeException("Invalid timeout value.");

        // Applies a new timeout to an open stream immediately; otherwise it takes effect on the
        // next open.
        if (_transportStream?.CanTimeout ?? false) _transportStream.ReadTimeout = value;
        _responseTimeout = value;
      }
    }

    /// <inheritdoc/>
    public override bool IsOpen => _master?.IsOpen ?? false;

    /// <inheritdoc/>
    public override Task OpenAsync(string port, CancellationToken token)
    {
      log.LogDebug("Open(port = {0}) called.", port);

      if (IsOpen)
      {
        log.LogError("Port already opened.");
        throw new CommunicationException("The communicator is already open.");
      }

      // Create and open underlying communication
      try
      {
        // Mutates the shared configuration so the factory builds a stream for this port.
        _transportConfig.Port = port;
        _transportStream = _transportFactory.CreatePort(_transportConfig);

        // Only serial streams are opened here; other stream types are passed on as created.
        if (_transportStream is SerialStream serialStream)
        {
          // RTS is raised before Open so the line is asserted as soon as the port opens.
          serialStream.RtsEnable = true;
          if (serialStream.CanTimeout)
          {
            serialStream.ReadTimeout = ResponseTimeout;
          }
          serialStream.Open();
        }
      }
      catch (Exception e)
      {
        log.LogError(e, "Open: Failed to create or open port");
        // Closed and cleared so a failed open leaves no half-built stream for Close or the timeout
        // setter, and the port free.
        _transportStream?.Close();
        _transportStream = null;

        Error.Instance.Report(e);
        throw new CommunicationException(e.Message);
      }

      // Pass it on to the XYModem Master
      _master.Open(_transportStream, port);

      return Task.CompletedTask;
    }

    /// <summary>
    /// Factory method to create the XYModem device.
    /// <param name="address">Ignored.</param>
    /// <param name="valueInfos">Ignored.</param>
    /// </summary>
    /// <returns></returns>
    public override Device CreateDevice(int address, ValueInfo[] valueInfos)
    {
      log.LogWarning($"CreateDevice called with unused parameters - use CreateDevice().");
      return CreateDevice();
    }

    /// <summary>
    /// Factory method to create the XYModem device.
    /// </summary>
    /// <returns></returns>
    public Device CreateDevice()
    {
      log.LogDebug("CreateDevice() called.");
      // Each call returns a new device sharing the same master and stream.
      return new XYModemDevice(_master);
    }

    /// <inheritdoc/>
    public override void Close(IDevice device)
    {
      log.LogDebug("Close() called.");
      // The master is closed before the stream it reads from; before a successful open there is
      // no stream to close.
      _master.Close();
      _transportStream?.Close();
    }

    /// <inheritdoc/>
    public override void Close()
    {
      Close(null);
    }



    #endregion
  }
}
