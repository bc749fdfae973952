/*
 * Connects a test to the server on loopback, runs a background reader that cuts the incoming
 * stream into length-prefixed payloads and queues them, and lets the test send packets framed the
 * same way and wait for a given reply. Outgoing data goes Packet, then Write. Incoming data goes
 * ReadPackets, then the received queue, then TryExpect or Expect, which take packets in arrival
 * order and drop any whose id does not match.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    /// <summary>
    /// A game client over TCP: it writes and reads packets in the server's wire format with the
    /// server's own ByteBuffer.
    /// </summary>
    public class TestClient : IDisposable
    {
        public readonly TcpClient Socket;
        /// <summary>The server's connection ID of this client: its local port.</summary>
        public readonly int ConnectionID;
        private readonly NetworkStream stream;
        private readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();

        /// <summary>
        /// An optional local endpoint binds the client's side before it connects. The reader task
        /// starts before anything is sent, and the CConnectionVerified handshake is sent unless
        /// verify is false.
        /// </summary>
        public TestClient(bool verify = true, IPEndPoint local = null)
        {
            Socket = local == null ? new TcpClient() : new TcpClient(local);
            Socket.Connect("127.0.0.1", ServerTCP.Port);
            stream = Socket.GetStream();
            // The local port is unique per open connection on this host, so two clients never
            // share it.
            ConnectionID = ((IPEndPoint)Socket.Client.LocalEndPoint).Port;
            Task.Run(() => ReadPackets());
            if (verify)
                Send(ClientPackets.CConnectionVerified);
        }

        /// <summary>
        /// The frame is an int length that counts only the payload, then the payload, which starts
        /// with the int id. A bare id gives a 4-byte payload, an 8-byte frame and a first field of
        /// 4.
        /// </summary>
        public static byte[] Packet(ClientPackets id, Action<ByteBuffer> fields = null)
        {
            ByteBuffer payload = new ByteBuffer();
            payload.WriteInteger((int)id);
            fields?.Invoke(payload);
            ByteBuffer packet = new ByteBuffer();
            packet.WriteInteger(payload.ToArray().Length);
            packet.WriteBytes(payload.ToArray());
            return packet.ToArray();
        }

        public void Send(ClientPackets id, Action<ByteBuffer> fields = null)
        {
            Write(Packet(id, fields));
        }

        public void Write(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Waits for the next packet with this id, skipping others, and returns its fields.
        /// </summary>
        public ByteBuffer Expect(ServerPackets id, int milliseconds = 10000)
        {
            ByteBuffer packet = TryExpect(id, milliseconds);
            Assert.True(packet != null, "No " + id + " came.");
            return packet;
        }

        public ByteBuffer TryExpect(ServerPackets id, int milliseconds)
        {
            // The deadline is fixed once, so skipped packets do not stretch the total wait.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            byte[] payload;
            // The remaining time is clamped at zero because a negative timeout would make TryTake
            // wait forever or throw.
            while (received.TryTake(out payload, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                ByteBuffer buffer = new ByteBuffer();
                buffer.WriteBytes(payload);
                // Reading the id moves past it, so callers read the fields next. A non-matching
                // packet is discarded and later calls cannot see it.
                if (buffer.ReadInt() == (int)id)
                    return buffer;
            }
            return null;
        }

        private void ReadPackets()
        {
            try
            {
                // Each frame is read as a length and then that many bytes, matching Packet. The
                // loop ends only when a read throws, such as after Dispose closes the socket.
                BinaryReader reader = new BinaryReader(stream);
                while (true)
                    received.Add(reader.ReadBytes(reader.ReadInt32()));
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            Socket.Close();
        }
    }
}
