/*
 * Checks the social features over live connections: the timed drop of unverified connections,
 * profile search, friend requests and responses, and character profile creation and deletion. The
 * tests send packets and confirm the effects in the replies, in database rows read through
 * TestUser.Query, and in the picture files the server keeps. Duplicates are sent on purpose to
 * check that a second request, response or profile changes nothing.
 */
using System.IO;
using System.Threading;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    [Collection("Server")]
    public class SocialTests
    {
        [Fact]
        public void ConnectionCheckDropsOnlyUnverifiedConnections()
        {
            using (var verified = new TestClient())
            using (var unverified = new TestClient(verify: false))
            {
                verified.Expect(ServerPackets.SWelcomeMsg);
                unverified.Expect(ServerPackets.SWelcomeMsg);
                // Built with verify: false, so its entry in verifiedConnections must still be
                // false.
                Assert.False(ClientManager.verifiedConnections[unverified.ConnectionID]);
                // Sleeping past VerificationDelay gives the connection check time to run.
                Thread.Sleep(ClientManager.VerificationDelay + 1000);
                Assert.True(ClientManager.clients.ContainsKey(verified.ConnectionID));
                Assert.False(ClientManager.clients.ContainsKey(unverified.ConnectionID));
            }
        }

        [Fact]
        public void ProfileSearchFindsEachMatchingAccount()
        {
            using (var first = new TestUser("findme"))
            using (var second = new TestUser("alsofindme"))
            {
                // The search term is "indme" followed by first's name from its seventh character
                // on. The test expects it to match both accounts, each returned as its own
                // SSendProfileSearch.
                first.Client.Send(ClientPackets.CProfileSearch, b => b.WriteString("indme" + first.Name.Substring(6)));
                foreach (var found in new[] { first, second })
                {
                    ByteBuffer result = first.Client.Expect(ServerPackets.SSendProfileSearch);
                    string name = result.ReadString();
                    Assert.Contains(name, new[] { first.Name, second.Name });
                    int id = DatabaseQueries.FetchUserID(true, name);
                    // Each result carries the name and that account's avatar bytes with their
                    // count; the ID is looked up by name to find the file.
                    Assert.Equal(File.ReadAllBytes("avatars/avatar_" + id + ".png"), result.ReadBytes(result.ReadInt()));
                }
            }
        }

        [Fact]
        public void FriendRequestReachesAnOnlineReceiverOnce()
        {
            using (var sender = new TestUser("asker"))
            using (var receiver = new TestUser("asked"))
            {
                // Fields: the receiver's name, the message text, and a third string that the test
                // sets to "key".
                sender.Client.Send(ClientPackets.CFriendRequest, b => { b.WriteString(receiver.Name); b.WriteString("Be my friend"); b.WriteString("key"); });
                // The online receiver gets the sender's ID, name, avatar and message.
                ByteBuffer request = receiver.Client.Expect(ServerPackets.SSendFriendRequest);
                Assert.Equal(sender.ID, request.ReadInt());
                Assert.Equal(sender.Name, request.ReadString());
                Assert.Equal(File.ReadAllBytes("avatars/avatar_" + sender.ID + ".png"), request.ReadBytes(request.ReadInt()));
                Assert.Equal("Be my friend", request.ReadString());

                sender.Client.Send(ClientPackets.CFriendRequest, b => { b.WriteString(receiver.Name); b.WriteString("Be my friend"); b.WriteString("key"); });
                // No reply shows that the repeat was handled, so the test waits a fixed second
                // before counting rows.
                Thread.Sleep(1000);
                // The repeated request must not add a second row.
                Assert.Equal(1L, TestUser.Query("SELECT COUNT(*) FROM friend_requests WHERE sender_id = @0 AND receiver_id = @1", sender.ID, receiver.ID));
            }
        }

        [Fact]
        public void FriendResponseAcceptsOrDeclines()
        {
            using (var accepted = new TestUser("accepted"))
            using (var declined = new TestUser("declined"))
            using (var receiver = new TestUser("responder"))
            {
                foreach (var sender in new[] { accepted, declined })
                {
                    sender.Client.Send(ClientPackets.CFriendRequest, b => { b.WriteString(receiver.Name); b.WriteString("hi"); b.WriteString("key"); });
                    // Each request is awaited as a stored row before any response is sent, so the
                    // responses find them.
                    TestServer.WaitFor(() => (long)TestUser.Query("SELECT COUNT(*) FROM friend_requests WHERE sender_id = @0", sender.ID) == 1, "the request is stored");
                }
                receiver.Client.Send(ClientPackets.CFriendResponse, b => { b.WriteInteger(accepted.ID); b.WriteBool(true); });
                receiver.Client.Send(ClientPackets.CFriendResponse, b => { b.WriteInteger(declined.ID); b.WriteBool(false); });

                // Only the accepted sender appears in the receiver's friends list.
                ByteBuffer friends = receiver.Client.Expect(ServerPackets.SSendFriendRequestAccepted);
                Assert.Equal(1, friends.ReadInt());
                Assert.Equal(accepted.ID, friends.ReadInt());
                Assert.Equal(accepted.Name, friends.ReadString());
                Assert.Equal(1L, TestUser.Query("SELECT COUNT(*) FROM friendships WHERE sender_id = @0 AND receiver_id = @1", accepted.ID, receiver.ID));
                // Declining removes its request too; this is polled because the reply may come
                // before the last delete.
                TestServer.WaitFor(() => (long)TestUser.Query("SELECT COUNT(*) FROM friend_requests WHERE receiver_id = @0", receiver.ID) == 0, "both requests are gone");

                // Accepting the request that is gone makes no friendship; the list stays at one.
                receiver.Client.Send(ClientPackets.CFriendResponse, b => { b.WriteInteger(declined.ID); b.WriteBool(true); });
                // A response to a request that is gone still sends the list, which still holds one
                // friend.
                Assert.Equal(1, receiver.Client.Expect(ServerPackets.SSendFriendRequestAccepted).ReadInt());
                Assert.Equal(0L, TestUser.Query("SELECT COUNT(*) FROM friendships WHERE sender_id = @0", declined.ID));
            }
        }

        static void CreateProfile(TestUser user, string name)
        {
            // Fields: the user ID, the profile name, ten strings, six ints, a link string, and the
            // picture with its byte count.
            byte[] picture = TestUser.Png(System.Drawing.Color.Blue);
            user.Client.Send(ClientPackets.CProfileCreation, b =>
            {
                b.WriteInteger(user.ID);
                b.WriteString(name);
                for (int i = 0; i < 10; i++)
                    b.WriteString("text " + i);
                for (int i = 0; i < 6; i++)
                    b.WriteInteger(i);
                b.WriteString("link");
                b.WriteInteger(picture.Length);
                b.WriteBytes(picture);
            });
        }

        [Fact]
        public void ProfileCreationStoresTheProfileOnce()
        {
            using (var user = new TestUser("creator"))
            {
                CreateProfile(user, "Aria");
                ByteBuffer profile = user.Client.Expect(ServerPackets.SSendProfile);
                // The reply starts with the new row's ID, then the name, then the picture as
                // stored at profile_pictures/pfp_<user>_<name>.png.
                Assert.Equal(TestUser.Query("SELECT id FROM character_profiles WHERE user_id = @0 AND name = 'Aria'", user.ID), profile.ReadInt());
                Assert.Equal("Aria", profile.ReadString());
                Assert.Equal(File.ReadAllBytes("profile_pictures/pfp_" + user.ID + "_Aria.png"), profile.ReadBytes(profile.ReadInt()));

                CreateProfile(user, "Aria");
                // The same name for the same user is refused, the reply carries the name, and the
                // row count stays at one.
                Assert.Equal("Aria", user.Client.Expect(ServerPackets.SSendProfileAlreadyExists).ReadString());
                Assert.Equal(1L, TestUser.Query("SELECT COUNT(*) FROM character_profiles WHERE user_id = @0", user.ID));
            }
        }

        [Fact]
        public void CharacterDeletionDeletesOnlyThatUsersCharacter()
        {
            using (var user = new TestUser("deleter"))
            {
                CreateProfile(user, "Bran");
                int charID = user.Client.Expect(ServerPackets.SSendProfile).ReadInt();
                // The user ID is off by one, so the deletion names another user and must leave the
                // character in place.
                user.Client.Send(ClientPackets.CCharacterDeletion, b => { b.WriteInteger(user.ID + 1); b.WriteInteger(charID); });
                // The hello is printed after the deletion packet before it on the same connection
                // has gone through, which gives the test a point to wait for.
                user.Client.Send(ClientPackets.CHelloServer, b => b.WriteString("after the first deletion " + user.Name));
                TestServer.WaitFor(() => TestServer.Output.Contains("after the first deletion " + user.Name), "the first deletion is handled");
                Assert.Equal(1L, TestUser.Query("SELECT COUNT(*) FROM character_profiles WHERE id = @0", charID));

                user.Client.Send(ClientPackets.CCharacterDeletion, b => { b.WriteInteger(user.ID); b.WriteInteger(charID); });
                // With the owner's ID the row must go; this is polled because the test reads no
                // reply.
                TestServer.WaitFor(() => (long)TestUser.Query("SELECT COUNT(*) FROM character_profiles WHERE id = @0", charID) == 0, "the character is deleted");
            }
        }
    }
}
