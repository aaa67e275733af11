/*
 * Covers the port settings (name, baud rate, RTS, read and write timeouts), the open state, the
 * count of bytes waiting, and single-byte or buffered reads and writes.
 */
namespace ObbeNia.IO
{
    /// <summary>
    /// The serial port members the transports use.
    /// </summary>
    public interface ISerialPort
    {
        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        string PortName { get; set; }

        bool RtsEnable { get; set; }

        int BaudRate { get; set; }

        bool IsOpen { get; }

        int BytesToRead { get; }

        int ReadByte();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
