/*
 * Checks the connection layer: the greeting, printing of hello text, packet framing across split
 * and joined reads, and clients that share a port number on two loopback addresses. It also checks
 * how a handler that reads past its packet is reported, and that the server recovers after clients
 * leave abruptly. The relay tests send packets whose payload, an int count and that many bytes,
 * comes back to the other client inside SSendLoadAvatarData. Connection IDs are taken to be the
 * client's local port.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    [Collection("Server")]
    public class NetworkTests
    {
        [Fact]
        public void ClientIsGreeted()
        {
            using (var client = new TestClient())
            {
                Assert.Equal("Welcome!", client.Expect(ServerPackets.SWelcomeMsg).ReadString());
                Assert.Contains("Infinite Server has been started!", TestServer.Output);
                Assert.Contains("Incomming connection from:", TestServer.Output);
            }
        }

        [Fact]
        public void HelloMessageIsPrinted()
        {
            using (var client = new TestClient())
            {
                client.Send(ClientPackets.CHelloServer, b => b.WriteString("Hello from the hello test"));
                TestServer.WaitFor(() => TestServer.Output.Contains("Hello from the hello test"), "the message is printed");
            }
        }

        [Fact]
        public void SplitAndJoinedPacketsReachTheirHandlers()
        {
            using (var sender = new TestClient())
            using (var other = new TestClient())
            {
                byte[] first = TestClient.Packet(ClientPackets.CImageUpdate, b => { b.WriteInteger(3); b.WriteBytes(new byte[] { 1, 2, 3 }); });
                byte[] second = TestClient.Packet(ClientPackets.CCharacterMove, b => { b.WriteInteger(2); b.WriteBytes(new byte[] { 4, 5 }); });
                byte[] third = TestClient.Packet(ClientPackets.CImageSubmition, b => { b.WriteInteger(1); b.WriteBytes(new byte[] { 6 }); });
                other.Expect(ServerPackets.SWelcomeMsg);

                // Six bytes hold the 4-byte length and half of the packet id, so HandleData must
                // keep them on the client; the pause lets them arrive as a read of their own.
                sender.Write(first.Take(6).ToArray());
                System.Threading.Thread.Sleep(200);
                // The rest of the first packet arrives joined with two whole packets, so one read
                // must yield three handler calls.
                sender.Write(first.Skip(6).Concat(second).Concat(third).ToArray());

                // The results are sorted, so the test does not depend on the relay order.
                var relayed = Enumerable.Range(0, 3).Select(i => other.Expect(ServerPackets.SSendLoadAvatarData))
                    .Select(b => string.Join(",", b.ReadBytes(b.ReadInt()))).OrderBy(x => x);
                Assert.Equal(new[] { "1,2,3", "4,5", "6" }, relayed);
                // The sender itself must not get its own relayed data back.
                Assert.Null(sender.TryExpect(ServerPackets.SSendLoadAvatarData, 500));
            }
        }

        [Fact]
        public void ClientsOnTwoHostsWithTheSamePortAreBothServed()
        {
            using (var first = new TestClient(local: new IPEndPoint(IPAddress.Loopback, 0)))
            using (var second = new TestClient(local: new IPEndPoint(IPAddress.Parse("127.0.0.2"), first.ConnectionID)))
            {
                first.Expect(ServerPackets.SWelcomeMsg);
                Assert.Equal("Welcome!", second.Expect(ServerPackets.SWelcomeMsg).ReadString());
                second.Send(ClientPackets.CImageUpdate, b => { b.WriteInteger(1); b.WriteBytes(new byte[] { 8 }); });
                ByteBuffer relayed = first.Expect(ServerPackets.SSendLoadAvatarData);
                // Data from the second client must reach the first, which shows the server keeps
                // the two connections apart.
                Assert.Equal(new byte[] { 8 }, relayed.ReadBytes(relayed.ReadInt()));
            }
        }

        /// <summary>Keeps what an async void method started on its thread throws.</summary>
        class ThrowRecorder : SynchronizationContext
        {
            public Exception Thrown;
            public override void Post(SendOrPostCallback callback, object state)
            {
                try { callback(state); }
                catch (Exception e) { Thrown = e; }
            }
        }

        [Fact]
        public void PacketTooShortForItsFieldsIsReportedAndNotThrown()
        {
            var recorder = new ThrowRecorder();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(recorder);
            // A CLogin whose string claims 100 bytes and has none.
            DataReceiver.HandleLogin(1, new byte[] { 4, 0, 0, 0, 100, 0, 0, 0 });
            // The context is restored at once, so the rest of the test thread does not run on the
            // recorder.
            SynchronizationContext.SetSynchronizationContext(previous);
            // Waits for either outcome, the recorded exception or the logged failure; the
            // assertion then requires that it was the log.
            TestServer.WaitFor(() => recorder.Thrown != null || TestServer.Output.Contains("Packet handler failed"), "the failure is seen");
            Assert.Null(recorder.Thrown);
        }

        [Fact]
        public void ClientsThatLeaveAtOnceOrByAResetAreDroppedAndTheServerGoesOn()
        {
            var leaving = new TcpClient("127.0.0.1", ServerTCP.Port);
            int leavingID = ((IPEndPoint)leaving.Client.LocalEndPoint).Port;
            // Closed straight after connecting, before any packet is sent.
            leaving.Close();
            // Verified, so that the connection check does not drop it in the test's place. Its
            // welcome is left unread and its socket closed with no linger, so that the server sees
            // a reset (TcpClient.Close would shut it down cleanly first).
            var resetting = new TcpClient("127.0.0.1", ServerTCP.Port);
            int resettingID = ((IPEndPoint)resetting.Client.LocalEndPoint).Port;
            byte[] verified = TestClient.Packet(ClientPackets.CConnectionVerified);
            resetting.GetStream().Write(verified, 0, verified.Length);
            // Waits until the welcome sits unread and the server has marked the connection
            // verified.
            TestServer.WaitFor(() => resetting.Available > 0 && ClientManager.verifiedConnections[resettingID], "the welcome waits");
            resetting.LingerState = new LingerOption(true, 0);
            resetting.Client.Close();
            // Both connections must leave the client table, and the next two clients must still be
            // greeted and relayed.
            TestServer.WaitFor(() => !ClientManager.clients.ContainsKey(leavingID) && !ClientManager.clients.ContainsKey(resettingID), "both are dropped");

            using (var sender = new TestClient())
            using (var other = new TestClient())
            {
                Assert.Equal("Welcome!", other.Expect(ServerPackets.SWelcomeMsg).ReadString());
                sender.Send(ClientPackets.CImageUpdate, b => { b.WriteInteger(1); b.WriteBytes(new byte[] { 7 }); });
                ByteBuffer relayed = other.Expect(ServerPackets.SSendLoadAvatarData);
                Assert.Equal(new byte[] { 7 }, relayed.ReadBytes(relayed.ReadInt()));
            }
        }
    }
}
