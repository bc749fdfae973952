using System.Linq;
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
                Assert.Contains("Infinite Server has been started!", TestServer.Output.ToString());
                Assert.Contains("Incomming connection from:", TestServer.Output.ToString());
            }
        }

        [Fact]
        public void HelloMessageIsPrinted()
        {
            using (var client = new TestClient())
            {
                client.Send(ClientPackets.CHelloServer, b => b.WriteString("Hello from the hello test"));
                TestServer.WaitFor(() => TestServer.Output.ToString().Contains("Hello from the hello test"), "the message is printed");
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

                sender.Write(first.Take(6).ToArray());
                System.Threading.Thread.Sleep(200);
                sender.Write(first.Skip(6).Concat(second).Concat(third).ToArray());

                var relayed = Enumerable.Range(0, 3).Select(i => other.Expect(ServerPackets.SSendLoadAvatarData))
                    .Select(b => string.Join(",", b.ReadBytes(b.ReadInt()))).OrderBy(x => x);
                Assert.Equal(new[] { "1,2,3", "4,5", "6" }, relayed);
                Assert.Null(sender.TryExpect(ServerPackets.SSendLoadAvatarData, 500));
            }
        }
    }
}
