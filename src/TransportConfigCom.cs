using System;
using System.IO.Ports;

namespace ObbeNia
{
  /// <summary>
  /// Serial port transport configuration.
  /// </summary>
  public class TransportConfigCom : TransportConfig
  {
    /// <summary>
    /// Single-letter parity codes, indexed in the order None, Even, Odd by ToString.
    /// </summary>
    private static readonly string[] ParitiesString = new string[] { "N", "E", "O" };
    /// <summary>
    /// Stop-bit labels indexed by ToString; only One and Two have an entry.
    /// </summary>
    private static readonly string[] StopBitsString = new string[] { "1", "2" };

    /// <summary>
    /// Regular expression matched against a device identifier; the default pins one vendor and
    /// product id pair.
    /// </summary>
    public string COMDetectString { get; set; } = @"^FTDIBUS\\VID_0403\+PID_6001.*";
    public int MaxNodeAddress { get; set; } = 1;

    public const int DefaultDataBits = 8;

    public BaudRateType BaudRate { get; set; }

    /// <summary>
    /// Numeric baud rate for the enum value; any enum value not listed here yields 0.
    /// </summary>
    public int BaudRateAsInt
    {
      get
      {
        int result = 0;

        switch (BaudRate)
        {
          case BaudRateType.Baud9600: result = 9600; break;
          case BaudRateType.Baud19200: result = 19200; break;
          case BaudRateType.Baud38400: result = 38400; break;
          case BaudRateType.Baud115200: result = 115200; break;
          case BaudRateType.Baud230400: result = 230400; break;
          case BaudRateType.Baud460800: result = 460800; break;
          case BaudRateType.Baud576000: result = 576000; break;
          case BaudRateType.Baud921600: result = 921600; break;
        }

        return result;
      }
    }

    /// <summary>
    /// Maps an exact rate to its enum, so 57600 or any other unlisted rate falls back to 9600
    /// instead of throwing.
    /// </summary>
    public static BaudRateType BaudRateAsEnum(int baudRate)
    {
      if (baudRate == 9600)
      {
        return BaudRateType.Baud9600;
      }
      if (baudRate == 19200)
      {
        return BaudRateType.Baud19200;
      }
      if (baudRate == 38400)
      {
        return BaudRateType.Baud38400;
      }
      if (baudRate == 115200)
      {
        return BaudRateType.Baud115200;
      }
      if (baudRate == 230400)
      {
        return BaudRateType.Baud230400;
      }
      if (baudRate == 460800)
      {
        return BaudRateType.Baud460800;
      }
      if (baudRate == 576000)
      {
        return BaudRateType.Baud576000;
      }
      if (baudRate == 921600)
      {
        return BaudRateType.Baud921600;
      }
      // If an unsupported baud rate is passed in, use the default setting
      return BaudRateType.Baud9600;
    }

    /// <summary>
    /// Text that does not parse as an integer, including null or empty, also falls back to 9600.
    /// </summary>
    public static BaudRateType BaudRateAsEnum(string baudRate)
    {
      if (int.TryParse(baudRate, out int intBaudRate))
      {
        return BaudRateAsEnum(intBaudRate);
      }
      // If an unsupported baud rate is passed in, use the default setting
      return BaudRateType.Baud9600;
    }

    public Parity Parity { get; }
    public byte DataBits { get; }
    public StopBits StopBits { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TransportConfigCom"/> class.
    /// </summary>
    /// <param name="baudRate">The baud rate.</param>
    /// <param name="parity">The parity.</param>
    /// <param name="dataBits">The data bits.</param>
    /// <param name="stopBits">The stop bits.</param>
    public TransportConfigCom(BaudRateType baudRate, Parity parity, byte dataBits, StopBits stopBits)
    {
      BaudRate = baudRate;
      Parity = parity;
      DataBits = dataBits;
      StopBits = stopBits;
    }

    /// <summary>
    /// An unsupported integer rate becomes 9600 here, so the constructor never rejects a rate.
    /// </summary>
    public TransportConfigCom(int baudRateAsInt, Parity parity, byte dataBits, StopBits stopBits)
      : this(BaudRateAsEnum(baudRateAsInt), parity, dataBits, stopBits)
    {
    }

    /// <summary>
    /// Nodal address for the device from scummed by COM-Port
    /// </summary>
    public int? NodalAddress { get; set; }

    /// <summary>
    /// Formats as "port:node,baud,data,parity,stop", dropping the port or the node part when
    /// unknown, e.g. "COM3:5,115200,8,N,1" or "9600,8,N,1".
    /// </summary>
    public override string ToString()
    {
      string strParity = string.Empty;
      string strStopBits = string.Empty;
      // Strips the enum prefix, so Baud19200 prints as "19200".
      string strBaudRate = BaudRate.ToString().Replace("Baud", "");

      // Mark and Space have no code and leave the parity field empty.
      switch (Parity)
      {
        case Parity.None:
          strParity = ParitiesString[0];
          break;
        case Parity.Even:
          strParity = ParitiesString[1];
          break;
        case Parity.Odd:
          strParity = ParitiesString[2];
          break;
      }
      // OnePointFive and None leave the stop-bit field empty.
      switch (StopBits)
      {
        case StopBits.One:
          strStopBits = StopBitsString[0];
          break;
        case StopBits.Two:
          strStopBits = StopBitsString[1];
          break;
      }


      if (NodalAddress != null)
      {
        // We sometimes don't know the port. For instance when scanning for devices
        if (string.IsNullOrEmpty(Port))
        {
          return string.Format("{0},{1},{2},{3},{4}", NodalAddress, strBaudRate, DataBits, strParity, strStopBits);
        }

        return string.Format("{0}:{1},{2},{3},{4},{5}", Port, NodalAddress, strBaudRate, DataBits, strParity, strStopBits);
      }

      // We sometimes don't know the port. For instance when scanning for devices
      if (string.IsNullOrEmpty(Port))
      {
        return string.Format("{0},{1},{2},{3}", strBaudRate, DataBits, strParity, strStopBits);
      }
      // Without a node address the port is separated by a comma, not a colon as on the line above.
      return string.Format("{0},{1},{2},{3},{4}", Port, strBaudRate, DataBits, strParity, strStopBits);
    }
  }
}
