/*
 * Checks chat over live connections: delivery to both ends, storage with a running message index,
 * offline receivers, link previews, history, and refusal to fetch pages on loopback. Chat writes
 * the CChatMessage fields in the order the server reads them. Index reads a message's stored index
 * back. Preview reads a delivered message up to its single preview entry.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Infinite_Roleplay_Server.Extensions;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    [Collection("Server")]
    public class ChatTests
    {
        /// <summary>
        /// Fields: sender ID and connection, receiver ID and connection, then the text.
        /// </summary>
        static void Chat(TestUser sender, TestUser receiver, string text)
        {
            sender.Client.Send(ClientPackets.CChatMessage, b =>
            {
                b.WriteInteger(sender.ID);
                b.WriteInteger(sender.Client.ConnectionID);
                b.WriteInteger(receiver.ID);
                b.WriteInteger(receiver.Client.ConnectionID);
                b.WriteString(text);
            });
        }

        static object Index(TestUser sender, string text)
        {
            return TestUser.Query("SELECT message_index FROM chat_messages WHERE sender_id = @0 AND message_content = @1", sender.ID, text);
        }

        [Fact]
        public void MessageReachesBothAndIsStoredWithItsIndex()
        {
            using (var sender = new TestUser("talker"))
            using (var receiver = new TestUser("listener"))
            {
                // Sent on the sender's connection in the receiver's name: it is dropped.
                sender.Client.Send(ClientPackets.CChatMessage, b =>
                {
                    // The IDs are swapped, so the packet names the receiver as the author while it
                    // arrives on the sender's connection; it must be dropped.
                    b.WriteInteger(receiver.ID);
                    b.WriteInteger(receiver.Client.ConnectionID);
                    b.WriteInteger(sender.ID);
                    b.WriteInteger(sender.Client.ConnectionID);
                    b.WriteString("not from me");
                });
                Chat(sender, receiver, "first message");
                foreach (var user in new[] { sender, receiver })
                {
                    // Both ends get the same message: the author's ID and name, the type, the
                    // text, a byte array skipped here, and a preview count of 0 for text with no
                    // link.
                    ByteBuffer message = user.Client.Expect(ServerPackets.SSendMessage);
                    Assert.Equal(sender.ID, message.ReadInt());
                    Assert.Equal(sender.Name, message.ReadString());
                    Assert.Equal((int)GlyphsOnline_Server.ChatHandler.MessageTypes.ServerMessage, message.ReadInt());
                    Assert.Equal("first message", message.ReadString());
                    message.ReadBytes(message.ReadInt());
                    Assert.Equal(0, message.ReadInt());
                }
                Chat(receiver, sender, "second message");
                sender.Client.Expect(ServerPackets.SSendMessage);
                // The index continues across both directions between the pair: the reply gets 2,
                // and the dropped message took none.
                Assert.Equal(1, Index(sender, "first message"));
                Assert.Equal(2, Index(receiver, "second message"));
                Assert.Null(Index(receiver, "not from me"));
            }
        }

        [Fact]
        public void MessageToAnOfflineReceiverReachesTheSenderOnly()
        {
            using (var sender = new TestUser("loner"))
            using (var receiver = new TestUser("offline", logIn: false))
            {
                Chat(sender, receiver, "are you there?");
                sender.Client.Expect(ServerPackets.SSendMessage);
                // The receiver is not logged in, so no message may reach its connection within a
                // second; the message is still stored.
                Assert.Null(receiver.Client.TryExpect(ServerPackets.SSendMessage, 1000));
                Assert.Equal(1, Index(sender, "are you there?"));
            }
        }

        /// <summary>Sends the text and returns the receiver's message, read up to its one preview.</summary>
        static ByteBuffer Preview(TestUser sender, TestUser receiver, string text)
        {
            Chat(sender, receiver, text);
            // The longer wait leaves the server time to load the linked page before it sends.
            ByteBuffer message = receiver.Client.Expect(ServerPackets.SSendMessage, 30000);
            message.ReadInt();
            message.ReadString();
            message.ReadInt();
            message.ReadString();
            message.ReadBytes(message.ReadInt());
            // One link in the text must give exactly one preview, which the caller reads next as a
            // title and an image.
            Assert.Equal(1, message.ReadInt());
            return message;
        }

        [Fact]
        public void LinkCarriesThePagesTitleAndImage()
        {
            using (var sender = new TestUser("linker"))
            using (var receiver = new TestUser("linked"))
            {
                ByteBuffer message = Preview(sender, receiver, "look at http://198.51.100.2/index.html");
                Assert.Equal("Link Preview Test Page", message.ReadString());
                // The preview image must decode as the page's 8 by 8 picture, checked by the
                // colour of one pixel.
                using (var image = new Bitmap(new MemoryStream(message.ReadBytes(message.ReadInt()))))
                {
                    Assert.Equal(new Size(8, 8), image.Size);
                    Assert.Equal(Color.FromArgb(200, 40, 40).ToArgb(), image.GetPixel(3, 3).ToArgb());
                }

                // A page with no og:image gives its title and an empty image.
                message = Preview(sender, receiver, "and at http://198.51.100.2/plain.html");
                Assert.Equal("Page Without An Image", message.ReadString());
                Assert.Equal(0, message.ReadInt());
            }
        }

        [Fact]
        public void HistoryHoldsTheTwoUsersMessagesOnly()
        {
            using (var user = new TestUser("historian"))
            using (var other = new TestUser("partner"))
            using (var third = new TestUser("outsider"))
            {
                // Three messages go out, from user to other, from other to user, and from third to
                // user. Each is awaited by its sender, so all are stored before the history
                // request.
                foreach (var pair in new[] { new[] { user, other }, new[] { other, user }, new[] { third, user } })
                {
                    Chat(pair[0], pair[1], "from " + pair[0].Name);
                    pair[0].Client.Expect(ServerPackets.SSendMessage);
                }
                user.Client.Send(ClientPackets.CGetChatHistory, b => { b.WriteInteger(user.ID); b.WriteInteger(other.ID); b.WriteInteger(1); });
                ByteBuffer history = user.Client.Expect(ServerPackets.SSendMessageHistory);
                // Two entries follow in send order, each an author ID, name and text; the
                // outsider's message to user must not be among them.
                Assert.Equal(2, history.ReadInt());
                Assert.Equal(0, history.ReadInt());
                foreach (var sender in new[] { user, other })
                {
                    Assert.Equal(sender.ID, history.ReadInt());
                    Assert.Equal(sender.Name, history.ReadString());
                    Assert.Equal("from " + sender.Name, history.ReadString());
                }
            }
        }

        [Fact]
        public async Task PageOnLoopbackIsNotLoaded()
        {
            // Port 0 lets the system pick a free port, so the URL points at a live local listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            var refused = Assert.Throws<WebException>(() => Helpers.getImageFromURL(url));
            Assert.Contains("cannot be loaded", refused.Message);
            Assert.Equal("", await Helpers.GetURLTitle(url));
            // Pending stays false only if neither call opened a connection to the listener.
            Assert.False(listener.Pending());
            listener.Stop();
        }
    }
}
