// Stand-in for an FC drive (frequency converter) on an FC-protocol bus. Written from the public
// FC protocol telegram layout: STX, LGE, ADR, PKE, IND, PWE (or text), PCD1, PCD2, BCC, multi-byte
// fields big-endian, BCC the XOR of all bytes before it. It answers the telegrams for its own bus
// address from its own parameter table, and takes the control word (PCD1) and speed reference
// (PCD2) from every telegram; the status word and actual speed it answers with follow them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FcDriveStub
{
    public sealed class FcDrive : IDisposable
    {
        private const byte Stx = 0x02;
        private const int ReadValue = 0x1, WriteValue = 0xE, ReadText = 0xF;
        private const int ValueTransferred = 0x1, DoubleWordTransferred = 0x2, CannotPerform = 0x7, TextTransferred = 0xF;
        private const int IllegalParameterNumber = 0;

        /// <summary>
        /// Counts the actual speed moves toward its target per telegram: 25 % (100 % is 16384).
        /// </summary>
        private const int RampCounts = 4096;

        private readonly PseudoTerminal _pty = new PseudoTerminal();
        private readonly Dictionary<(int, int), byte[]> _parameters = new Dictionary<(int, int), byte[]>();
        private readonly int _address;
        private readonly Thread _thread;
        private volatile bool _running = true;

        public FcDrive(int address)
        {
            _address = address;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// The serial port to open to reach this drive.
        /// </summary>
        public string PortName => _pty.SlavePath;

        public ushort ControlWord { get; private set; }

        public short Reference { get; private set; }

        public short ActualSpeed { get; private set; }

        /// <summary>
        /// Bits: 0-1 ready, 2 enabled (no coasting), 8 speed equals reference, 9 bus control,
        /// 10 frequency limit OK, 11 in operation.
        /// </summary>
        public ushort StatusWord =>
            (ushort)(0x0603 | ((ControlWord & 0x0008) != 0 ? 0x0004 : 0) | (ActualSpeed == Target ? 0x0100 : 0) | (ActualSpeed != 0 ? 0x0800 : 0));

        /// <summary>
        /// Runs at the reference with control word bits 3 (no coasting), 4 (no quick stop) and 6 (start) set.
        /// </summary>
        private short Target => (ControlWord & 0x0058) == 0x0058 ? Reference : (short)0;

        public void SetNumeric(int parameter, int index, int value) => Set(parameter, index, BitConverter.GetBytes(value).Reverse().ToArray());

        public void SetText(int parameter, int index, string text) => Set(parameter, index, text.Select(c => (byte)c).ToArray());

        public int GetNumeric(int parameter, int index)
        {
            lock (_parameters)
            {
                return BitConverter.ToInt32(_parameters[(parameter, index)].Reverse().ToArray(), 0);
            }
        }

        private void Set(int parameter, int index, byte[] data)
        {
            lock (_parameters)
            {
                _parameters[(parameter, index)] = data;
            }
        }

        private void Run()
        {
            var received = new List<byte>();
            var buffer = new byte[256];
            while (_running)
            {
                var count = _pty.Read(buffer, 20);
                if (count == 0)
                {
                    // A pause on the line ends any unfinished telegram.
                    received.Clear();
                    continue;
                }
                received.AddRange(buffer.Take(count));
                while (true)
                {
                    var start = received.IndexOf(Stx);
                    received.RemoveRange(0, start < 0 ? received.Count : start);
                    if (received.Count < 2 || received.Count < received[1] + 2)
                    {
                        break;
                    }
                    var telegram = received.Take(received[1] + 2).ToArray();
                    received.RemoveRange(0, telegram.Length);
                    var answer = Answer(telegram);
                    if (answer != null)
                    {
                        _pty.Write(answer);
                    }
                }
            }
        }

        /// <summary>
        /// The reply to a 16-byte request, or null when the BCC is wrong or the telegram is for
        /// another address.
        /// </summary>
        private byte[] Answer(byte[] telegram)
        {
            if (telegram.Length != 16 || Bcc(telegram.Take(15)) != telegram[15] || (telegram[2] & 0x7F) != _address)
            {
                return null;
            }
            ControlWord = (ushort)(telegram[11] << 8 | telegram[12]);
            Reference = (short)(telegram[13] << 8 | telegram[14]);
            ActualSpeed = (short)(ActualSpeed + Math.Clamp(Target - ActualSpeed, -RampCounts, RampCounts));

            var command = telegram[3] >> 4;
            var parameter = (telegram[3] & 0x07) << 8 | telegram[4];
            var key = (parameter, telegram[5] << 8 | telegram[6]);
            var reply = Reply(CannotPerform, parameter, telegram, new byte[] { 0, 0, 0, IllegalParameterNumber });
            lock (_parameters)
            {
                if (_parameters.TryGetValue(key, out var data))
                {
                    if (command == WriteValue)
                    {
                        _parameters[key] = data = telegram.Skip(7).Take(4).ToArray();
                    }
                    if (command == ReadText)
                    {
                        reply = Reply(TextTransferred, parameter, telegram, data);
                    }
                    else if ((command == ReadValue || command == WriteValue) && data.Length == 4)
                    {
                        // A value that does not fit in a word goes back as a double word.
                        var value = data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3];
                        reply = Reply(value == (short)value ? ValueTransferred : DoubleWordTransferred, parameter, telegram, data);
                    }
                }
            }
            return reply;
        }

        private byte[] Reply(int command, int parameter, byte[] request, byte[] data)
        {
            var reply = new List<byte> { Stx, 0, request[2], (byte)(command << 4 | parameter >> 8), (byte)parameter, request[5], request[6] };
            reply.AddRange(data);
            reply.AddRange(new[] { (byte)(StatusWord >> 8), (byte)StatusWord, (byte)(ActualSpeed >> 8), (byte)ActualSpeed });
            // LGE counts the bytes from ADR up to and including BCC.
            reply[1] = (byte)(reply.Count - 1);
            reply.Add(Bcc(reply));
            return reply.ToArray();
        }

        private static byte Bcc(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (bcc, b) => (byte)(bcc ^ b));

        public void Dispose()
        {
            _running = false;
            _thread.Join();
            _pty.Dispose();
        }
    }
}
