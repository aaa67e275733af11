// Stand-in for a La-Buss device at one bus address, reached over TCP on 127.0.0.1. It answers the
// master's frames from its own parameter table, file store and data log, using the library's
// device-side encoders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;

namespace LaBussDeviceStub
{
    /// <summary>
    /// A La-Buss device listening on a free TCP port of 127.0.0.1. It answers Call, SwId, Upload1,
    /// Upload2, GetRaw and SetPar from its table, FileXfer from its file store, Log from its data
    /// log and the ChangeBaudrate command, and ignores the master's acks.
    /// </summary>
    public sealed class LaBussDevice : IDisposable
    {
        /// <summary>
        /// Its bus address.
        /// </summary>
        private const byte Address = 1;

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly FumoSlaveProtocol _fumo;
        private readonly string _name;
        private readonly IxnemexInfoDefs.SoftFeatures _softFeatures;
        private readonly object _lock = new object();
        private TcpClient _client;

        public LaBussDevice(string name, IxnemexInfoDefs.SoftFeatures softFeatures)
        {
            _name = name;
            _softFeatures = softFeatures;
            _fumo = new FumoSlaveProtocol(Address);
            Tasks = new[]
            {
                new StubTask("Ctrl",
                    new StubParameter("Temp", ParameterType.Short, (byte)ParameterFormat.Form10, 10, -400, 1500, BitConverter.GetBytes((short)215)),
                    new StubParameter("Gain", ParameterType.UChar, (byte)ParameterFormat.Form100, 100, 0, 250, new byte[] { 29 }),
                    new StubParameter("Pump", ParameterType.UChar, (byte)ParameterToggle.ToggleOn, 1, 0, 1, new byte[] { 1 })),
                new StubTask("Spare"),
                new StubTask("Info",
                    new StubParameter("Ratio", ParameterType.Float32, (byte)ParameterFormat.FormNone, 1, 0, 100, BitConverter.GetBytes(1.5f)),
                    new StubParameter("Label", ParameterType.String, (byte)ParameterFormat.FormNone, 1, 0, 0, Encoding.ASCII.GetBytes("Pump A".PadRight(16, '\0'))),
                    new StubParameter("Hours", ParameterType.UInt, (byte)ParameterFormat.FormNone, 1, 0, 100000, BitConverter.GetBytes(1234u)))
            };
            FileStore = new StubFileStore(new Dictionary<string, byte[]> { ["AppFeat"] = new byte[] { 0x08, 0x01, 0x12, 0x02, 0x4F, 0x4B } });
            DataLog = new StubDataLog(1700000000, 40);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public IPEndPoint EndPoint => (IPEndPoint)_listener.LocalEndpoint;

        public IReadOnlyList<StubTask> Tasks { get; }

        /// <summary>
        /// It holds an "AppFeat" file from the start.
        /// </summary>
        public StubFileStore FileStore { get; }

        public StubDataLog DataLog { get; }

        /// <summary>
        /// How many Upload1 and Upload2 requests it has answered.
        /// </summary>
        public int Uploads { get; private set; }

        /// <summary>
        /// The speed step of the last ChangeBaudrate command, if one came.
        /// </summary>
        public byte? BaudrateStep { get; private set; }

        /// <summary>
        /// A copy of the raw value of the parameter "task.name".
        /// </summary>
        public byte[] GetValue(string id)
        {
            lock (_lock)
            {
                return (byte[])Find(id).Raw.Clone();
            }
        }

        public void SetValue(string id, byte[] raw)
        {
            lock (_lock)
            {
                raw.CopyTo(Find(id).Raw, 0);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _client?.Close();
        }

        private StubParameter Find(string id)
        {
            return Tasks.SelectMany(t => t.Parameters.Select(p => (Id: t.Name + "." + p.Name, p))).Single(x => x.Id == id).p;
        }

        /// <summary>
        /// Serves one master connection at a time until the listener stops.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (_client = _listener.AcceptTcpClient())
                    {
                        var stream = _client.GetStream();
                        try
                        {
                            byte[] frame;
                            while ((frame = ReadFrame(stream)) != null)
                            {
                                foreach (var reply in Answer(frame))
                                    stream.Write(reply, 0, reply.Length);
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// One frame from the master, without its break bytes; null at the end of the connection. A
        /// header with a wrong CRC8 is dropped one byte at a time until a valid one lines up. A
        /// request (no transmit flag) is its header only; its length byte asks for a reply length.
        /// </summary>
        private static byte[] ReadFrame(Stream stream)
        {
            var header = new List<byte>();
            while (header.Count < LaBussProtocol.HeaderLength)
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return null;
                if (header.Count == 0 && b == LaBussProtocol.Break)
                    continue;
                header.Add((byte)b);
                if (header.Count == LaBussProtocol.HeaderLength && LaBussProtocol.ResponseLength(header) == 0)
                    header.RemoveAt(0);
            }

            var length = LaBussProtocol.ResponseLength(header);
            if ((header[0] & 0x40) == 0 || length == LaBussProtocol.HeaderLength)
                return header.ToArray();
            var body = new byte[length - LaBussProtocol.HeaderLength];
            for (var read = 0; read < body.Length;)
            {
                var n = stream.Read(body, read, body.Length - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return header.Concat(body).ToArray();
        }

        /// <summary>
        /// The replies to one frame; a frame it cannot decode or serve gets none, as on a real bus.
        /// </summary>
        private IEnumerable<byte[]> Answer(byte[] frame)
        {
            try
            {
                return AnswerFrame(frame);
            }
            catch (Exception)
            {
                return new byte[0][];
            }
        }

        private IEnumerable<byte[]> AnswerFrame(byte[] frame)
        {
            var header = frame.Take(LaBussProtocol.HeaderLength).ToList();
            if (LaBussProtocol.DecodeAddress(header) != Address)
                return new byte[0][];
            var transmit = (frame[0] & 0x40) != 0;
            var data = transmit ? LaBussProtocol.DecodeAnswer(frame) : new byte[0];
            lock (_lock)
            {
                switch (LaBussProtocol.DecodeTelegramType(header))
                {
                    case LaBussTelegram.Call:
                        // A call-up is acknowledged; the master's own ack is a request and gets nothing.
                        return transmit ? new[] { LaBussProtocol.SlaveEncodeAck(true) } : new byte[0][];
                    case LaBussTelegram.SwId:
                        return new[] { LaBussProtocol.EncodeSwIdInformation(Encoding.ASCII.GetBytes($"05={_name}\020={(uint)_softFeatures:X}\0")) };
                    case LaBussTelegram.Fumogram:
                        return new[] { LaBussProtocol.EncodeFumogram(0, AnswerFumogram(data), false) };
                    case LaBussTelegram.Log:
                        return new[] { DataLog.Answer(transmit, frame[2], frame[3], data) };
                    case LaBussTelegram.FileXfer:
                        return FileStore.Answer(frame[2], data);
                    case LaBussTelegram.Command when frame[2] == (byte)CommandOffset.ChangeBaudrate:
                        BaudrateStep = data[0];
                        return new[] { LaBussProtocol.SlaveEncodeAck(false) };
                    default:
                        return new byte[0][];
                }
            }
        }

        private byte[] AnswerFumogram(byte[] fumogram)
        {
            var data = _fumo.DecodeFumoGram(fumogram, out var header);
            switch (header.Command)
            {
                case FumoProtocol.FumogramGetRaw:
                    var values = new List<byte>();
                    for (var i = 0; i + 1 < data.Length; i += 2)
                        values.AddRange(Tasks[data[i]].Parameters[data[i + 1]].Raw);
                    return _fumo.EncodeGetRawResponse(values.ToArray(), header.Count);
                case FumoProtocol.FumogramSetPar:
                    // The data is the type byte, then the value padded to at least 4 bytes.
                    var raw = Tasks[header.Group].Parameters[header.Item].Raw;
                    Array.Clear(raw, 0, raw.Length);
                    Array.Copy(data, 1, raw, 0, Math.Min(data.Length - 1, raw.Length));
                    return _fumo.EncodeSetParResponse(1);
                case FumoProtocol.FumogramUpload1:
                    Uploads++;
                    return fumogram.Take(FumoProtocol.HeaderLength).Concat(Upload1Record(header.Group, header.Item).Serialize()).ToArray();
                case FumoProtocol.FumogramUpload2:
                    Uploads++;
                    var records = Upload2Records().Skip(header.Group | header.Item << 8).Take(header.Count);
                    return _fumo.EncodeUpload2Response(header.TransportNumber, records.ToArray());
                default:
                    return fumogram.Take(FumoProtocol.HeaderLength).ToArray();
            }
        }

        /// <summary>
        /// A task without parameters answers its parameter 0 with its parameter count, 0, and no
        /// parameter. A toggle is sent as an enumeration, the only kind whose format the master keeps.
        /// </summary>
        private Upload1 Upload1Record(byte task, byte par)
        {
            var parameters = Tasks[task].Parameters;
            var p = parameters.ElementAtOrDefault(par);
            return new Upload1
            {
                FeatureFlags = (byte)(p != null && Enum.IsDefined(typeof(ParameterToggle), p.Format) ? 1 : 0),
                NumberOfTask = (byte)Tasks.Count,
                GlobalIndex = (ushort)(Tasks.Take(task).Sum(t => t.Parameters.Count) + par),
                NumberOfParInTask = (ushort)parameters.Count,
                TName = Tasks[task].Name,
                Option1 = new byte[Upload1.OptionLength],
                PName = p?.Name ?? string.Empty,
                Option2 = new byte[Upload1.OptionLength],
                Scale = p?.Scale ?? 0,
                Min = p?.Min ?? 0,
                Max = p?.Max ?? 0,
                Type = (byte)(p?.Type ?? ParameterType.None),
                Data = new byte[Upload1.DataLength],
                Task = task,
                Par = par,
                Size = (ushort)(p?.Raw.Length ?? 0),
                Format = p?.Format ?? 0
            };
        }

        /// <summary>
        /// The Upload2 list: entry 0 carries the number of entries (itself included) in Max, then
        /// each task's group entry (type Group) followed by its parameters. A string's size is its
        /// Max.
        /// </summary>
        private List<Upload2> Upload2Records()
        {
            var records = new List<Upload2>();
            void Add(string name, ParameterType type, byte format, int min, int max) => records.Add(new Upload2
            {
                SerialIndex = (ushort)records.Count,
                Name = Encoding.ASCII.GetBytes(name.PadRight(Upload2.NameLength, '\0')),
                Min = min,
                Max = max,
                Format = format,
                Type = (byte)type
            });

            Add(string.Empty, ParameterType.None, 0, 0, 0);
            foreach (var task in Tasks)
            {
                Add(task.Name, ParameterType.Group, 0, 0, 0);
                foreach (var p in task.Parameters)
                    Add(p.Name, p.Type, p.Format, p.Min, p.Type == ParameterType.String ? p.Raw.Length : p.Max);
            }

            var first = records[0];
            first.Max = records.Count;
            records[0] = first;
            return records;
        }
    }
}
