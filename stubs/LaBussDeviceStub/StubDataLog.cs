// Stand-in for a La-Buss device: its data log and the Log telegrams that read it.
using System;
using System.Collections.Generic;
using System.Linq;
using ObbeNia.LeProt;

namespace LaBussDeviceStub
{
    /// <summary>
    /// A data log of 8-byte records (date u32, section u8, type u8, value u16), read in batches
    /// through the Log telegrams under the GenericLogSpec the master last wrote.
    /// </summary>
    public sealed class StubDataLog
    {
        private GenericLogSpec _spec = new GenericLogSpec { ucSectionTo = 0xFF };
        private byte[] _selected = new byte[0];
        private int _batch;

        /// <summary>
        /// Records every 10 minutes from dateFrom, the sections and types taking turns.
        /// </summary>
        public StubDataLog(uint dateFrom, int count)
        {
            Records = Enumerable.Range(0, count).Select(i => BitConverter.GetBytes(dateFrom + (uint)i * 600)
                .Concat(new[] { (byte)(i % 4), (byte)(i % 3) })
                .Concat(BitConverter.GetBytes((ushort)(i * 7))).ToArray()).ToList();
        }

        public IReadOnlyList<byte[]> Records { get; }

        /// <summary>
        /// The reply to a Log telegram; requestedLength is the length byte of a request.
        /// </summary>
        public byte[] Answer(bool transmit, byte command, byte requestedLength, byte[] data)
        {
            switch ((LogCommand)command)
            {
                case LogCommand.Config when transmit:
                    _spec = GenericLogSpec.Deserialize(data, 0);
                    return LaBussProtocol.SlaveEncodeAck(false);
                case LogCommand.Config:
                    return LogFrame(command, _spec.Serialize());
                case LogCommand.ReadFirst:
                    _selected = Records.Where(Selected).SelectMany(r => r).ToArray();
                    _batch = 1;
                    return Batch(command, requestedLength);
                case LogCommand.ReadNext:
                    _batch++;
                    return Batch(command, requestedLength);
                case LogCommand.ReadSame:
                    return Batch(command, requestedLength);
                default:
                    return LaBussProtocol.SlaveEncodeAck(false);
            }
        }

        /// <summary>
        /// A zero type mask or date bound leaves that criterion open.
        /// </summary>
        private bool Selected(byte[] record)
        {
            var date = BitConverter.ToUInt32(record, 0);
            return record[4] >= _spec.ucSectionFrom && record[4] <= _spec.ucSectionTo
                && (_spec.ulTypeMask == 0 || (_spec.ulTypeMask & 1u << record[5]) != 0)
                && (_spec.ulDateFrom == 0 || date >= _spec.ulDateFrom)
                && (_spec.ulDateTo == 0 || date <= _spec.ulDateTo);
        }

        /// <summary>
        /// [batch count u16][batch number u16] and as many whole records as the requested length
        /// leaves room for; an empty selection is count 0, number 0.
        /// </summary>
        private byte[] Batch(byte command, byte requestedLength)
        {
            var size = (requestedLength - 4) / Records[0].Length * Records[0].Length;
            var count = (_selected.Length + size - 1) / size;
            var data = BitConverter.GetBytes((ushort)count)
                .Concat(BitConverter.GetBytes((ushort)(count == 0 ? 0 : _batch)))
                .Concat(_selected.Skip((_batch - 1) * size).Take(size));
            return LogFrame(command, data.ToArray());
        }

        /// <summary>
        /// A Log frame to the master: transmit flag, type Log, the command as offset, the length, the
        /// header CRC8, then the data and its CRC16, low byte first. The library has no device-side
        /// encoder for it.
        /// </summary>
        private static byte[] LogFrame(byte command, byte[] data)
        {
            var frame = new List<byte> { 0x40, (byte)((byte)LaBussTelegram.Log << 4 | data.Length >> 8), command, (byte)data.Length };
            frame.Add((byte)(Crc(frame, 0xD980) >> 8));
            var crc = Crc(data, 0x1021);
            return frame.Concat(data).Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        /// <summary>
        /// A CRC shifted MSB first through a 16-bit register from 0, without a final XOR. With 0x1021
        /// it is CRC-16/XMODEM; the La-Buss header CRC8 is the high byte of the register with 0xD980.
        /// </summary>
        private static ushort Crc(IEnumerable<byte> bytes, int polynomial)
        {
            var register = 0;
            foreach (var b in bytes)
            {
                register ^= b << 8;
                for (var bit = 0; bit < 8; bit++)
                    register = ((register & 0x8000) != 0 ? register << 1 ^ polynomial : register << 1) & 0xFFFF;
            }
            return (ushort)register;
        }
    }
}
