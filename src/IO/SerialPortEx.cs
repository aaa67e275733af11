/*
 * Extends the standard serial port so that, before opening, it briefly opens the device through
 * Win32 and clears the abort-on-error bit in the stored comm state (DCB). It then opens normally
 * and re-raises the base DataReceived notifications as its own event, with itself as sender.
 * Native failures become IOExceptions carrying the system message text. During Open these failures
 * are only reported, and the normal open still runs. Flush here drains pending input, and the
 * ISerialPort members forward explicitly to the base port.
 */
using ObbeNia.Utilities;
using Ixnemex.Device;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;

namespace ObbeNia.IO
{
    public class SerialPortEx : SerialPort, ISerialPort
    {
        /// <summary>
        /// Static and public, so it holds the last code raised by WinIOError in any instance and is
        /// overwritten by each later failure.
        /// </summary>
        public static int LastWin32IOError;


        const int FILE_TYPE_UNKNOWN = 0;
        const int FILE_TYPE_CHAR = 2;
        /// <summary>
        /// Bit position inside Dcb.Flags; 1 &lt;&lt; 14 is 0x4000, so the mask in Open clears only
        /// that bit.
        /// </summary>
        const int DcbFlagAbortOnError = 14;
        /// <summary>
        /// Upper bound on attempts in GetCommStateNative and SetCommStateNative before the last
        /// failure is thrown.
        /// </summary>
        const int CommStateRetries = 10;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetCommState(SafeFileHandle hFile, ref Dcb lpDcb);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetCommState(SafeFileHandle hFile, ref Dcb lpDcb);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, ref Comstat lpStat);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr securityAttrs, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetFileType(SafeFileHandle hFile);

        public event DataRecivedEventHandler DataReceived;

        public bool AdvancedPortResetEnabled { get; set; } = true;
        /// <summary>
        /// Passed by reference to ClearCommError, so field order and sizes must match the native
        /// structure; only its return status matters here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Comstat
        {
            public readonly uint Flags;
            readonly uint cbInQue;
            readonly uint cbOutQue;
        }

        /// <summary>
        /// Marshalled by reference to GetCommState and SetCommState, so the sequential layout must
        /// keep the native field order and widths; Open changes only Flags and writes the rest back
        /// as read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Dcb
        {
            public readonly uint DCBlength;
            public readonly uint BaudRate;
            public uint Flags;
            readonly ushort wReserved;
            readonly ushort XonLim;
            readonly ushort XoffLim;
            public readonly byte ByteSize;
            public readonly byte Parity;
            public readonly byte StopBits;
            readonly byte XonChar;
            readonly byte XoffChar;
            readonly byte ErrorChar;
            readonly byte EofChar;
            readonly byte EvtChar;
            readonly ushort wReserved1;
        }

        public SerialPortEx()
        {
        }
        public SerialPortEx(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }
        public SerialPortEx(TransportConfigCom transportConfigCom)
            : base(transportConfigCom.Port, transportConfigCom.BaudRateAsInt, transportConfigCom.Parity, transportConfigCom.DataBits, transportConfigCom.StopBits)
        {
        }

        public void Open()
        {
            // Calling Open on an open port does nothing, which also keeps the handler below from
            // being attached again.
            if (IsOpen)
            {
                return;
            }

            // The device is opened with share mode 0, so this handle must be closed in the finally
            // block before base.Open can open the same port.
            SafeFileHandle handle = null;
            try
            {
                // Open handle to COM port
                handle = CreateFile(@"\\.\" + PortName, unchecked(((int)0xc0000000)), 0, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
                // An invalid handle makes WinIOError throw, and the catch below reports it.
                if (!handle.IsInvalid)
                {
                    var fileType = GetFileType(handle);
                    // Only an unknown or character file type counts as a serial device; any other
                    // type throws ArgumentException, which is caught and reported.
                    if (fileType == FILE_TYPE_UNKNOWN || fileType == FILE_TYPE_CHAR)
                    {
                        var dcb = new Dcb();
                        GetCommStateNative(handle, ref dcb);
                        // Reads the current state, clears one bit, and writes the state back, so
                        // every other device setting is left as it was.
                        dcb.Flags &= ~(uint)(1 << DcbFlagAbortOnError);
                        SetCommStateNative(handle, ref dcb);
                    }
                    else
                    {
                        throw new ArgumentException("Invalid Serial Port ('" + PortName + "')");
                    }
                }
                else
                {
                    WinIOError();
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the port still goes through base.Open, which
                // raises its own error if the device cannot be opened.
                Error.Instance.Report(ex);
            }
            finally
            {
                if (handle != null)
                {
                    handle.Close();
                }
            }

            // Subscribed before base.Open so that events raised right after opening are forwarded.
            // Close removes the handler again, and so does the line below after a failed Open,
            // which keeps a reopened port from forwarding each event twice.
            base.DataReceived -= PortDataReceived;
            base.DataReceived += PortDataReceived;
            base.Open();
        }

        public void Close()
        {
            // Detaching here pairs with the attach in Open, so after a close and reopen each base
            // event is forwarded once.
            base.DataReceived -= PortDataReceived;
            base.Close();
        }


        public void Flush()
        {
            try
            {
                if (IsOpen)
                {
                    // Drains only the bytes counted at this moment into a throwaway buffer; bytes
                    // arriving after the count stay queued. Output is not touched.
                    var bytesToRead = BytesToRead; 
                    if (bytesToRead > 0)
                    {
                        var buffer = new byte[bytesToRead];
                        Read(buffer, 0, bytesToRead);
                    }
                }
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
            }
        }


        void GetCommStateNative(SafeFileHandle handle, ref Dcb dcb)
        {
            int errors = 0;
            var comstat = new Comstat();

            // ClearCommError runs before every attempt, and its failure throws at once. Only
            // GetCommState is retried: if index 9 succeeds, the loop breaks before the last check,
            // and if it fails, WinIOError throws.
            for (var index = 0; index < CommStateRetries; index++)
            {
                if (!ClearCommError(handle, ref errors, ref comstat))
                {
                    WinIOError();
                }
                if (GetCommState(handle, ref dcb))
                {
                    break;
                }
                if (index == CommStateRetries - 1)
                {
                    WinIOError();
                }
            }
        }


        void SetCommStateNative(SafeFileHandle handle, ref Dcb dcb)
        {
            int errors = 0;
            var comstat = default(Comstat);
            // Same retry pattern as GetCommStateNative: a failing ClearCommError throws at once,
            // and SetCommState gets up to ten attempts before the tenth failure throws.
            for (var index = 0; index < CommStateRetries; index++)
            {
                if (!ClearCommError(handle, ref errors, ref comstat))
                {
                    WinIOError();
                }
                if (SetCommState(handle, ref dcb))
                {
                    break;
                }
                if (index == CommStateRetries - 1)
                {
                    WinIOError();
                }
            }
        }
        void WinIOError()
        {
            // Must run right after the failing call, because with SetLastError = true the
            // marshaller keeps only the most recent native error.
            var errorCode = Marshal.GetLastWin32Error();
            LastWin32IOError = errorCode;
            // The HResult takes the Win32-facility form, so error code 2 becomes 0x80070002.
            throw new IOException(GetMessage(errorCode), unchecked(((int)0x80070000) | errorCode));
        }
        string GetMessage(int errorCode)
        {
            const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            const int FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
            var message = "Unknown error";
            var lpBuffer = new StringBuilder(0x200);
            // FormatMessage returns the number of characters written, so zero means no text was
            // found and "Unknown error" is returned. The buffer holds 0x200 (512) characters.
            if (FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_ARGUMENT_ARRAY,
                   new HandleRef(null, IntPtr.Zero), errorCode, 0, lpBuffer, lpBuffer.Capacity, IntPtr.Zero) != 0)
            {
                message = lpBuffer.ToString();
            }
            return message;
        }

        void PortDataReceived(object sender, SerialDataReceivedEventArgs sde)
        {
            // The sender becomes this instance rather than the base port, and nothing is raised
            // when there are no subscribers.
            DataReceived?.Invoke(this, sde);
        }


        /// <summary>
        /// These explicit interface members forward directly to the base SerialPort, so calls
        /// through ISerialPort bypass nothing and add no checks.
        /// </summary>
        int ISerialPort.ReadTimeout { get => base.ReadTimeout; set { base.ReadTimeout = value; } }
        int ISerialPort.WriteTimeout { get => base.WriteTimeout; set { base.WriteTimeout = value; } }
        string ISerialPort.PortName { get => base.PortName;  set { base.PortName = value; } }
        bool ISerialPort.RtsEnable { get => base.RtsEnable; set { base.RtsEnable = value; } }
        int ISerialPort.BaudRate { get => base.BaudRate; set { base.BaudRate = value; } }

        bool ISerialPort.IsOpen =>  base.IsOpen;


        int ISerialPort.ReadByte() => base.ReadByte();
        int ISerialPort.Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, count);

        int ISerialPort.BytesToRead => base.BytesToRead;


        void  ISerialPort.Write(byte[] buffer, int offset, int count) => base.Write(buffer, offset,count);
    }
}
