// Stand-in for the serial cable to an FC drive: a pseudo-terminal pair opened through libc.
// The library opens SlavePath as its serial port; FcDrive reads and writes the master side.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace FcDriveStub
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeoutMs);

        private readonly int _master;

        public PseudoTerminal()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            }
            SlavePath = Marshal.PtrToStringAnsi(ptsname(_master));
        }

        /// <summary>
        /// The path of the slave side, to be opened as a serial port.
        /// </summary>
        public string SlavePath { get; }

        /// <summary>
        /// Waits up to timeoutMs for bytes from the slave side; returns how many were read, 0 if none.
        /// </summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            var fds = new[] { new PollFd { Fd = _master, Events = POLLIN } };
            if (poll(fds, 1, timeoutMs) > 0 && (fds[0].Revents & POLLIN) != 0)
            {
                var count = read(_master, buffer, buffer.Length);
                if (count > 0)
                {
                    return (int)count;
                }
            }
            if (fds[0].Revents != 0)
            {
                // The slave side is not open (hang-up): poll returns at once, so wait here instead.
                Thread.Sleep(timeoutMs);
            }
            return 0;
        }

        public void Write(byte[] data)
        {
            write(_master, data, data.Length);
        }

        public void Dispose()
        {
            close(_master);
        }
    }
}
