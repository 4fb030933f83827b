// Stand-in for OscCore and BlobHandles, which no registry serves: a small working OSC 1.0 server
// on UDP 127.0.0.1 that parses messages and bundles and hands every message on.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BlobHandles;

namespace BlobHandles {
    public readonly struct BlobHandle(int length) {
        public int Length { get; } = length;
    }

    public sealed class BlobString(byte[] bytes) {
        public BlobHandle Handle { get; } = new(bytes.Length);
        public override string ToString() => Encoding.ASCII.GetString(bytes);
    }
}

namespace OscCore {
    public sealed class OscMessageValues(object[] elements) {
        public int ElementCount => elements.Length;

        public float ReadFloatElement(int index) => elements[index] switch {
            float f => f,
            int i => i,
            double d => (float)d,
            long l => l,
            _ => 0,
        };
    }

    public sealed class OscServer {
        public static readonly Dictionary<int, OscServer> PortToServer = [];
        private readonly UdpClient socket;
        private readonly Dictionary<string, Action<OscMessageValues>> methods = [];
        private readonly List<Action<BlobString, OscMessageValues>> monitors = [];

        private OscServer(int port) {
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Listen) { IsBackground = true, Name = $"OSC {port}" }.Start();
        }

        public static OscServer GetOrCreate(int port) {
            lock (PortToServer) {
                if (!PortToServer.TryGetValue(port, out var server))
                    PortToServer[port] = server = new OscServer(port);
                return server;
            }
        }

        public bool TryAddMethod(string address, Action<OscMessageValues> method) {
            lock (methods) return methods.TryAdd(address, method);
        }

        public void RemoveMethod(string address, Action<OscMessageValues> method) {
            lock (methods)
                if (methods.TryGetValue(address, out var added) && added == method)
                    methods.Remove(address);
        }

        public void AddMonitorCallback(Action<BlobString, OscMessageValues> callback) {
            lock (methods) monitors.Add(callback);
        }

        public void RemoveMonitorCallback(Action<BlobString, OscMessageValues> callback) {
            lock (methods) monitors.Remove(callback);
        }

        private void Listen() {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true) {
                byte[] packet = socket.Receive(ref from);
                var messages = new List<(byte[] Address, OscMessageValues Values)>();
                try { Parse(packet, messages); }
                // A malformed packet is dropped whole.
                catch (Exception e) when (e is FormatException or ArgumentException) { continue; }
                foreach (var (address, values) in messages) {
                    Action<OscMessageValues>? method;
                    Action<BlobString, OscMessageValues>[] watching;
                    lock (methods) {
                        method = methods.GetValueOrDefault(Encoding.ASCII.GetString(address));
                        watching = [.. monitors];
                    }
                    foreach (var monitor in watching) monitor(new BlobString(address), values);
                    method?.Invoke(values);
                }
            }
        }

        private static void Parse(
            ReadOnlySpan<byte> packet, List<(byte[] Address, OscMessageValues Values)> messages) {
            int at = 0;
            if (packet.StartsWith("#bundle\0"u8)) {
                // The 8-byte time tag is not kept: every element is handed on at once.
                for (at = 16; at < packet.Length; at += 4) {
                    int size = BinaryPrimitives.ReadInt32BigEndian(packet[at..]);
                    Parse(packet.Slice(at + 4, size), messages);
                    at += size;
                }
                return;
            }
            byte[] address = ReadString(packet, ref at);
            if (address.Length == 0 || address[0] != '/') throw new FormatException("No OSC address.");
            byte[] tags = at < packet.Length ? ReadString(packet, ref at) : [(byte)','];
            if (tags[0] != ',') throw new FormatException("No OSC type tags.");
            var values = new object[tags.Length - 1];
            for (int i = 0; i < values.Length; i++) values[i] = ReadArgument(packet, tags[i + 1], ref at);
            messages.Add((address, new OscMessageValues(values)));
        }

        private static object ReadArgument(ReadOnlySpan<byte> packet, byte tag, ref int at) {
            var data = packet[at..];
            switch ((char)tag) {
                case 'f': at += 4; return BinaryPrimitives.ReadSingleBigEndian(data);
                case 'i': at += 4; return BinaryPrimitives.ReadInt32BigEndian(data);
                case 'd': at += 8; return BinaryPrimitives.ReadDoubleBigEndian(data);
                case 'h': at += 8; return BinaryPrimitives.ReadInt64BigEndian(data);
                case 's': return Encoding.ASCII.GetString(ReadString(packet, ref at));
                case 'T' or 'F': return tag == 'T';
                // The blob type 'b' is among the tags refused here, so a message carrying a blob
                // drops its whole packet, while OscCore reads blob arguments.
                default: throw new FormatException($"OSC type '{(char)tag}' is not read here.");
            }
        }

        // A NUL-terminated string padded to a multiple of four bytes.
        private static byte[] ReadString(ReadOnlySpan<byte> packet, ref int at) {
            int length = packet[at..].IndexOf((byte)0);
            if (length < 0) throw new FormatException("Unterminated OSC string.");
            byte[] text = packet.Slice(at, length).ToArray();
            at += (length / 4 + 1) * 4;
            return text;
        }
    }
}
