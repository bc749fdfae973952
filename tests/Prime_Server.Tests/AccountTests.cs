/*
 * Drives the account flow over real connections to the test server: registration, verification,
 * login and its replies, refusals, and session removal. The tests create accounts through TestUser
 * and check both the packets received and the database rows, using TestUser.Query. They also read
 * the server's static session and client tables directly. The Server collection keeps these tests
 * from running in parallel with the other classes that share the same server.
 */
using System.IO;
using System.Linq;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    [Collection("Server")]
    public class AccountTests
    {
        [Fact]
        public void RegisterStoresTheAccountAndMailsTheKey()
        {
            using (var client = new TestClient())
            {
                // Ticks makes the name unique per run, so the registration is not refused as taken
                // by an earlier run.
                string name = "reg" + System.DateTime.Now.Ticks;
                TestUser.Register(client, name + ",pw1," + name + "@mail.example.org");
                client.Expect(ServerPackets.SVerificationRequired);

                int id = DatabaseQueries.FetchUserID(true, name);
                string hash = (string)TestUser.Query("SELECT password FROM accounts WHERE ID = @0", id);
                Assert.True(EncryptionHelper.VerifyHashedPassword(hash, "pw1"));
                // The email is expected to be stored with each dot replaced by a tilde, while the
                // mailed address keeps its dots.
                Assert.Equal(name + "@mail~example~org", TestUser.Query("SELECT email FROM accounts WHERE ID = @0", id));
                string key = (string)TestUser.Query("SELECT verification_key FROM account_verification_keys WHERE ID = @0", id);
                // The key is expected to be five characters long; its content is only compared
                // with the mail.
                Assert.Equal(5, key.Length);
                Assert.True(File.Exists("avatars/avatar_" + id + ".png"));
                // Mailing happens apart from the reply, so the test polls the stub mailbox until
                // one mail holds both the address and the key.
                TestServer.WaitFor(() => Mails().Any(m => m.Contains(name + "@mail.example.org") && m.Contains(key)), "the key is mailed");

                // The same name with a new password and email must be refused by the name check
                // and leave a single row.
                TestUser.Register(client, name + ",pw2,other" + name + "@mail.example.org");
                client.Expect(ServerPackets.SUserNameTaken);
                Assert.Equal(1L, TestUser.Query("SELECT COUNT(*) FROM accounts WHERE username = @0", name));
            }
        }

        static string[] Mails()
        {
            string folder = System.AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binary's folder until it finds one containing stubs; the
            // mailbox folder may not exist before the first mail.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            string mailbox = Path.Combine(folder, "stubs", "mailbox");
            return Directory.Exists(mailbox) ? Directory.GetFiles(mailbox).Select(File.ReadAllText).ToArray() : new string[0];
        }

        [Fact]
        public void VerifyAcceptsOnlyTheRightCode()
        {
            using (var user = new TestUser("verify", logIn: false))
            {
                // TestUser accounts are already verified, so this only tests the code check: a
                // wrong code must report false.
                Assert.Equal(1, TestUser.Query("SELECT verified FROM accounts WHERE ID = @0", user.ID));
                user.Client.Send(ClientPackets.CVerifyAccount, b => { b.WriteString(user.Name); b.WriteString("WRONG"); });
                Assert.False(user.Client.Expect(ServerPackets.SSendVerificationStatus).ReadBool());
            }
        }

        [Fact]
        public void LogInSendsTheAccountAndItsCounts()
        {
            using (var user = new TestUser("login", logIn: false))
            {
                ByteBuffer loggedIn = user.LogIn();
                // SLoggedIn layout: a string expected to be empty here, the account ID, the name,
                // the avatar bytes with their count, and the connection ID.
                Assert.Equal("", loggedIn.ReadString());
                Assert.Equal(user.ID, loggedIn.ReadInt());
                Assert.Equal(user.Name, loggedIn.ReadString());
                Assert.Equal(File.ReadAllBytes("avatars/avatar_" + user.ID + ".png"), loggedIn.ReadBytes(loggedIn.ReadInt()));
                Assert.Equal(user.Client.ConnectionID, loggedIn.ReadInt());
                ByteBuffer counts = user.Client.Expect(ServerPackets.SSendDataCounts);
                // Friends, received and sent requests, profiles and view sections.
                int viewSections = System.Convert.ToInt32(TestUser.Query("SELECT COUNT(*) FROM view_sections"));
                // A fresh account has none of the first four, while the view section count is the
                // count for the whole table.
                Assert.Equal(new[] { 0, 0, 0, 0, viewSections }, Enumerable.Range(0, 5).Select(i => counts.ReadInt()).ToArray());
                Assert.Equal(user.ID, DatabaseQueries.sessions[user.Client.ConnectionID]);
            }
        }

        [Fact]
        public void LogInWithoutAvatarFilesSendsTheAccountAndItsFriends()
        {
            using (var user = new TestUser("bare", logIn: false))
            using (var friend = new TestUser("barefriend", logIn: false))
            {
                TestUser.Query("INSERT INTO friendships(sender_id, receiver_id) VALUES(@0, @1)", friend.ID, user.ID);
                File.Delete("avatars/avatar_" + user.ID + ".png");
                File.Delete("avatars/avatar_" + friend.ID + ".png");
                ByteBuffer loggedIn = user.LogIn();
                loggedIn.ReadString();
                Assert.Equal(user.ID, loggedIn.ReadInt());
                Assert.Equal(user.Name, loggedIn.ReadString());
                // With its avatar file gone, the account's image comes as a zero count and no
                // bytes.
                Assert.Equal(0, loggedIn.ReadInt());
                user.Client.Expect(ServerPackets.SSendDataCounts);
                // The friends list follows the counts: the number of friends, then each friend's
                // ID, name and image, with the image empty here too.
                ByteBuffer friends = user.Client.Expect(ServerPackets.SSendFriendRequestAccepted);
                Assert.Equal(1, friends.ReadInt());
                Assert.Equal(friend.ID, friends.ReadInt());
                Assert.Equal(friend.Name, friends.ReadString());
                Assert.Equal(0, friends.ReadInt());
            }
        }

        [Fact]
        public void MoreLogInsThanTheConnectionPoolHoldsAreAllAnswered()
        {
            using (var user = new TestUser("pool", logIn: false))
            {
                // 150 logins run one after another, each on a new connection that is closed before
                // the next; every one must still get both replies.
                for (int i = 0; i < 150; i++)
                    using (var client = new TestClient())
                    {
                        client.Send(ClientPackets.CLogin, b => b.WriteString(user.Name + "," + user.Password));
                        client.Expect(ServerPackets.SLoggedIn);
                        client.Expect(ServerPackets.SSendDataCounts);
                    }
            }
        }

        [Fact]
        public void LogInRefusesWrongPasswordUnknownNameUnverifiedAndBanned()
        {
            using (var user = new TestUser("refused", logIn: false))
            {
                user.Client.Send(ClientPackets.CLogin, b => b.WriteString(user.Name + ",wrong"));
                // A wrong password and an unknown name both get SLoggedInBad, and the first one
                // carries this exact text.
                Assert.Equal("Incorrect login information.", user.Client.Expect(ServerPackets.SLoggedInBad).ReadString());
                user.Client.Send(ClientPackets.CLogin, b => b.WriteString("nobody" + user.Name + ",wrong"));
                user.Client.Expect(ServerPackets.SLoggedInBad);

                // With the right password, an unverified account gets SVerificationRequired
                // instead of a login.
                TestUser.Query("UPDATE accounts SET verified = 0 WHERE ID = @0", user.ID);
                user.Client.Send(ClientPackets.CLogin, b => b.WriteString(user.Name + "," + user.Password));
                user.Client.Expect(ServerPackets.SVerificationRequired);

                TestUser.Query("UPDATE accounts SET verified = 1, banned = 1 WHERE ID = @0", user.ID);
                user.Client.Send(ClientPackets.CLogin, b => b.WriteString(user.Name + "," + user.Password));
                Assert.Equal("Account Banned:", user.Client.Expect(ServerPackets.SBanStatus).ReadString());
                // A banned login must not leave a session behind.
                Assert.False(DatabaseQueries.sessions.ContainsKey(user.Client.ConnectionID));
            }
        }

        [Fact]
        public void LoadedLogsIn()
        {
            using (var user = new TestUser("loaded", logIn: false))
            {
                // CLoaded carries the name and the password as two strings, unlike CLogin's single
                // comma-joined string.
                user.Client.Send(ClientPackets.CLoaded, b => { b.WriteString(user.Name); b.WriteString(user.Password); });
                user.Client.Expect(ServerPackets.SLoggedIn);
                Assert.Equal(user.ID, DatabaseQueries.sessions[user.Client.ConnectionID]);
            }
        }

        [Fact]
        public void LogoutDisconnectAndClosedSocketDropTheSession()
        {
            using (var loggingOut = new TestUser("logout"))
            using (var disconnecting = new TestUser("disconnect"))
            using (var closing = new TestUser("closing"))
            {
                loggingOut.Client.Send(ClientPackets.CLogout);
                disconnecting.Client.Send(ClientPackets.CDisconnect);
                // Disposing the client closes its socket without sending any packet, which is the
                // third way a session ends.
                closing.Client.Dispose();
                foreach (var user in new[] { loggingOut, disconnecting, closing })
                {
                    int connection = user.Client.ConnectionID;
                    // Removal happens on the server's own time, so each of the three is polled
                    // until neither table holds its connection.
                    TestServer.WaitFor(() => !DatabaseQueries.sessions.ContainsKey(connection) && !ClientManager.clients.ContainsKey(connection), "the session is dropped");
                }
            }
        }
    }
}
