// Stand-in for a La-Buss device: its file system as the FileXfer telegrams reach it, held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixnemex.Common.Utilities;
using ObbeNia.LeProt;

namespace LaBussDeviceStub
{
    /// <summary>
    /// The stand-in's files by name (without a leading '/'), and the FileXfer exchanges on them:
    /// upload, file and listing requests with their parts, and delete.
    /// </summary>
    public sealed class StubFileStore
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private FileXferFileInfo _upload;
        private MemoryStream _received;
        private byte[] _requested = new byte[0];

        public StubFileStore(IDictionary<string, byte[]> files)
        {
            foreach (var file in files)
                _files[file.Key] = file.Value;
        }

        public IReadOnlyDictionary<string, byte[]> Files => _files;

        /// <summary>
        /// The replies to a FileXfer telegram with this offset and data; completions and aborts get
        /// none.
        /// </summary>
        public IEnumerable<byte[]> Answer(byte offset, byte[] data)
        {
            switch (offset)
            {
                case 0x01:
                    _upload = FileXferFileInfo.Deserialize(data, 0);
                    _received = new MemoryStream();
                    return new[] { LaBussProtocol.EncodeFileXferStatus(FileXferStatus.OK, 0) };
                case 0x02:
                    var part = FileXferRequestFilePartData.Deserialize(data, 0);
                    if (part.FileOffset == _received.Length)
                        _received.Write(part.Chunk, 0, part.Chunk.Length);
                    return new[] { LaBussProtocol.EncodeFileXferStatus(FileXferStatus.OK, (uint)_received.Length) };
                case 0x0F:
                    _files[Key(_upload.FileName)] = _received.ToArray();
                    return new[] { LaBussProtocol.EncodeFileXferStatus(FileXferStatus.OK, (uint)_received.Length) };
                case 0x11:
                    var name = FileXferFileName.Deserialize(data, 0).FileName;
                    var held = _files.TryGetValue(Key(name), out _requested);
                    _requested = _requested ?? new byte[0];
                    return new[] { Info(name, held) };
                case 0x22:
                    var directory = Key(FileXferFileName.Deserialize(data, 0).FileName);
                    _requested = Encoding.ASCII.GetBytes(string.Concat(_files.Keys.Where(n => n.StartsWith(directory)).Select(n => n + "\0")));
                    return new[] { Info(directory, true) };
                case 0x13:
                    var request = FileXferRequestFilePart.Deserialize(data, 0);
                    return new[] { Chunk(request.FileOffset, request.NumberOfBytes) };
                case 0x16:
                    var fast = FileXferRequestFilePartFast.Deserialize(data, 0);
                    return new[] { Chunk(fast.FileOffset, fast.NumberOfBytes) };
                case 0x15:
                    var stream = FileXferRequestFilePartStream.Deserialize(data, 0);
                    var end = stream.FileOffset + stream.NumberOfBytes;
                    var chunks = new List<byte[]>();
                    for (var position = stream.FileOffset; position < end; position += stream.ChunkSize)
                        chunks.Add(Chunk(position, Math.Min(stream.ChunkSize, end - position)));
                    return chunks;
                case 0x21:
                    var removed = _files.Remove(Key(FileXferFileName.Deserialize(data, 0).FileName));
                    return new[] { LaBussProtocol.EncodeFileDeleteResponse(removed ? FileXferStatus.OK : FileXferStatus.NotFound) };
                default:
                    // 0x1F and 0xFE end a request, 0xFF aborts an upload.
                    _received = null;
                    return new byte[0][];
            }
        }

        private static string Key(string name)
        {
            return name.TrimStart('/');
        }

        /// <summary>
        /// Size and CRC-32 of the requested bytes; a name not held gets size 0 and CRC 0.
        /// </summary>
        private byte[] Info(string name, bool held)
        {
            var info = new FileXferFileInfo
            {
                FileSize = (uint)_requested.Length,
                FileName = name,
                Crc32 = held ? Crc32.ComputeCrc32(new MemoryStream(_requested)) : 0
            };
            return LaBussProtocol.EncodeFileXferInfo(info.Serialize());
        }

        private byte[] Chunk(uint offset, uint count)
        {
            var chunk = _requested.Skip((int)offset).Take((int)count).ToArray();
            return LaBussProtocol.EncodeFileXferChunk(new FileXferRequestFilePartData { FileOffset = offset, Chunk = chunk }.Serialize());
        }
    }
}
