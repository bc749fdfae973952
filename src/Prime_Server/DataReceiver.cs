/*
 * Decodes client packets into typed fields and hands them to database queries, authentication
 * helpers, connection bookkeeping and image broadcasting. Most handlers come in pairs. A public
 * async void entry point pushes the work onto the thread pool and returns to its caller at once. A
 * synchronous worker then copies the raw bytes into a ByteBuffer, reads the fields in exactly the
 * order the client wrote them, disposes the buffer and calls out. Every worker first reads the
 * leading int packet id, which only moves the read position past it. HandleCharacterDeletion and
 * HandleCharacterMove have no thread-pool wrapper and run on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prime_Server;

namespace Prime_Server
{
    static class DataReceiver
    {
        public static Client client = new Client();
        /// <summary>
        /// A handler that throws (on a packet too short for its fields, for one) is reported here,
        /// so that its exception does not leave the async void handler and end the server.
        /// </summary>
        private static void ReportFailure(Task task)
        {
            // Only a faulted task carries an exception, so a completed task passes through
            // silently. The message shown is the first inner exception, because Task.Run wraps
            // whatever the worker threw in an AggregateException.
            if (task.IsFaulted)
                General.WriteColoredLines(new[] { "Packet handler failed: " + task.Exception.InnerException.Message }, ConsoleColor.Red);
        }
        public static async void HandleHelloServer(int connectionID, byte[] data)
        {
            // ContinueWith runs ReportFailure whether the worker succeeded or threw. The
            // continuation task it returns does not fault just because the worker did, so this
            // await completes normally even after a failure.
            await Task.Run(() => { HelloServerAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HelloServerAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            // The packet id is consumed only to advance past it; the string that follows must be
            // read next, in the same order the client wrote it.
            int packetID = buffer.ReadInt();
            var message = buffer.ReadString();
            buffer.Dispose();
            Console.WriteLine(message);
        }
        public static async void Loaded(int connectionID, byte[] data)
        {
            await Task.Run(() => { LoadedAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void LoadedAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            int packetID = buffer.ReadInt();
            string username = buffer.ReadString();
            string password = buffer.ReadString();
            buffer.Dispose();
            // Credentials arrive here as two separate strings and are passed with true as the
            // first LoginQuery argument. HandleAuthentication.LoginAuthentication reaches the same
            // query with false, after splitting one comma-joined string.
            DatabaseQueries.LoginQuery(true, username, password, connectionID);
        }
        public static async void HandleConnectionVerified(int connectionID, byte[] data)
        {
            await Task.Run(() => { ConnectionVerifiedAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void ConnectionVerifiedAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            int packetID = buffer.ReadInt();
            buffer.Dispose();
            Console.WriteLine("Connection Verified");
            // The flag ends up true whether or not the connection already had an entry, so a
            // repeated packet leaves the same result.
            if (ClientManager.verifiedConnections.ContainsKey(connectionID))
            {
                ClientManager.verifiedConnections[connectionID] = true;
            } else
            {
                ClientManager.verifiedConnections.TryAdd(connectionID, true);
            }
        }
        public static async void HandleLogin(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleLoginAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleLoginAsync(int connectionID, byte[] data)
        {
            Console.WriteLine("New Login");
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            int packetID = buffer.ReadInt();
            var message = buffer.ReadString();
            buffer.Dispose();
            // The whole login string is forwarded unsplit;
            // HandleAuthentication.LoginAuthentication splits it on commas.
            HandleAuthentication.LoginAuthentication(message, connectionID);
        }
        public static async void HandleLogout(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleLogoutAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleLogoutAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            int packetID = buffer.ReadInt();
            buffer.Dispose();
            // The database logout runs first, then the connection is dropped from ClientManager.
            // The socket is not closed here, unlike in HandleDisconnectAsync.
            DatabaseQueries.Logout(connectionID);
            ClientManager.RemoveConnection(connectionID);
        }

        public static async void HandleVerifyAccount(int connectionID, byte[] data)
        {
            await Task.Run(() => { VerifyAccountAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void VerifyAccountAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var username = buffer.ReadString();
            var verificationCode = buffer.ReadString();
            buffer.Dispose();
            // On the wire the username comes before the code, but SubmitVerification takes the
            // code first.
            DatabaseQueries.SubmitVerification(verificationCode, username, connectionID);
        }

        public static async void Register(int connectionID, byte[] data)
        {
            await Task.Run(() => { RegisterAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void RegisterAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var username = buffer.ReadString();
            // The avatar is length-prefixed: an int byte count followed by that many bytes, so a
            // 2048-byte image arrives as the int 2048 and then 2048 raw bytes.
            var byteLength = buffer.ReadInt();
            var avatar = buffer.ReadBytes(byteLength);
            buffer.Dispose();
            DatabaseQueries.CreateAccount(username, avatar, connectionID);
        }



        public static async void ReceiveProfile(int connectionID, byte[] data)
        {
            await Task.Run(() => { RecieveProfileAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void RecieveProfileAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var username = buffer.ReadString();
            var avatarLength = buffer.ReadInt();
            var avatarBytes = buffer.ReadBytes(avatarLength);
            var searchable = buffer.ReadString();
            buffer.Dispose();
        }
        public static async void ReceiveProfileSearch(int connectionID, byte[] data)
        {
            await Task.Run(() => { ReceiveProfileSearchAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void ReceiveProfileSearchAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var username = buffer.ReadString();
            buffer.Dispose();
            Console.WriteLine("New Profile Search");
            DatabaseQueries.SearchProfile(username, connectionID);
        }
        public static async void ReceiveFriendRequest(int connectionID, byte[] data)
        {
            await Task.Run(() => { ReceiveFriendRequestAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void ReceiveFriendRequestAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var username = buffer.ReadString();
            var message = buffer.ReadString();
            var key = buffer.ReadString();
            buffer.Dispose();
            // The packet's username names the recipient. The sender's name is not taken from the
            // packet but resolved from this connection's session: connection id to user id, then
            // user id to user name.
            DatabaseQueries.SendFriendRequestQuery(username, DatabaseQueries.FetchUserNameByID(DatabaseQueries.FetchUserIDBySession(connectionID)), connectionID, message);
        }
        public static async void HandleFriendResponse(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleFriendResponseAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleFriendResponseAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var senderID = buffer.ReadInt();
            var response = buffer.ReadBool();
            buffer.Dispose();
            // The other party arrives as an id in the packet, while the responding user is known
            // only by connectionID; the bool response is passed through unchanged.
            DatabaseQueries.FriendRequestResponse(senderID, connectionID, response);
        }

        public static async void HandleProfileCreation(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleProfileCreationAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }

        public static void HandleProfileCreationAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var userID = buffer.ReadInt();
            var name = buffer.ReadString();
            var description = buffer.ReadString();
            var startingGoals = buffer.ReadString();
            var goals = buffer.ReadString();
            var backstory = buffer.ReadString();
            var motto = buffer.ReadString();
            var rebirths = buffer.ReadString();
            var quests = buffer.ReadString();
            var others = buffer.ReadString();
            var changelog = buffer.ReadString();
            var notes = buffer.ReadString();
            var likes = buffer.ReadInt();
            var views = buffer.ReadInt();
            var type = buffer.ReadInt();
            var state = buffer.ReadInt();
            var location = buffer.ReadInt();
            var faction = buffer.ReadInt();
            var profileLink = buffer.ReadString();
            var imgLen = buffer.ReadInt();
            var imgBts = buffer.ReadBytes(imgLen);
            // The argument order differs from the wire order. The six ints likes through faction
            // are read after notes but passed right after backstory. Motto and rebirths, read
            // before quests, are passed after faction, and profileLink, read after faction, is
            // passed before quests. A new field has to be placed correctly in both the reads and
            // this call.
            DatabaseQueries.CreateProfile(userID, name, description, startingGoals,
                goals, backstory, likes, views, type, state,
                location, faction, motto, rebirths, profileLink, quests, others, changelog, notes, imgBts, connectionID);
            // Here the buffer is released only after the database call, whereas the other workers
            // dispose it before calling out.
            buffer.Dispose();
        }
        public static async void HandleChatMessage(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleChatMessageAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleChatMessageAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var senderID = buffer.ReadInt();
            // senderCon and receiverCon are read only so the cursor lands on the message string;
            // dropping either read would shift the later string read.
            var senderCon = buffer.ReadInt();
            var receiverID = buffer.ReadInt();
            var receiverCon = buffer.ReadInt();
            var message = buffer.ReadString();
            buffer.Dispose();
            // Only the user logged in on this connection can send as senderID.
            if (senderID != DatabaseQueries.FetchUserIDBySession(connectionID))
                return;
            // Of the packet's fields, only senderID, receiverID and the message go on to
            // SendMessage, with the message type fixed to ChatHandler's ServerMessage value.
            DatabaseQueries.SendMessage(1, senderID, receiverID, (int)GlyphsOnline_Server.ChatHandler.MessageTypes.ServerMessage, message);
        }

        public static async void GetChatHistory(int connectionID, byte[] data)
        {
            await Task.Run(() => { GetChatHistoryAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }

        public static void GetChatHistoryAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var userID = buffer.ReadInt();
            var receiverID = buffer.ReadInt();
            var always_view_on_login = buffer.ReadInt();
            buffer.Dispose();
            DatabaseQueries.FetchChatHistory(userID, 1, receiverID, connectionID);
        }

        public static async void HandleCharacterCreation(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleCharacterCreationAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }

        public static void HandleCharacterCreationAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var message = buffer.ReadString();
            buffer.Dispose();
            // The comma-joined string is parsed by HandleAuthentication.CharacterCreation.
            HandleAuthentication.CharacterCreation(message, connectionID);
        }

        /// <summary>
        /// Runs synchronously with no ReportFailure continuation, so an exception from a buffer
        /// read propagates to whoever dispatched the packet. Database errors are caught inside
        /// CharacterDeletion.
        /// </summary>
        public static void HandleCharacterDeletion(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var userID = buffer.ReadInt();
            var charID = buffer.ReadInt();
            buffer.Dispose();
            HandleAuthentication.CharacterDeletion(userID, charID, connectionID);
        }

        public static async void Disconnect(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleDisconnectAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleDisconnectAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            buffer.Dispose();
            // The session record and the accounts entry for this connection are removed before the
            // connection itself is closed.
            DatabaseQueries.RemoveUserSession(connectionID);
            DatabaseQueries.accounts.Remove(connectionID);
            Client.CloseConnection(connectionID);
        }
        public static async void HandleImageUpdate(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleImageUpdateAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleImageUpdateAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var length = buffer.ReadInt();
            var bts = buffer.ReadBytes(length);
            buffer.Dispose();
            // The bytes are passed to HandleImages.SendImageToClients together with the declared
            // length and the originating connectionID.
            GlyphsOnline_Server.HandleImages.SendImageToClients(bts, length, connectionID);
        }
        public static async void HandleImageSubmitions(int connectionID, byte[] data)
        {
            await Task.Run(() => { HandleImageSubmitionsAsync(connectionID, data); }).ContinueWith(ReportFailure);
        }
        public static void HandleImageSubmitionsAsync(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var length = buffer.ReadInt();
            var bts = buffer.ReadBytes(length);
            buffer.Dispose();
            // Same packet layout and destination as HandleImageUpdateAsync; only the entry point
            // differs.
            GlyphsOnline_Server.HandleImages.SendImageToClients(bts, length, connectionID);
        }
        public static void HandleCharacterMove(int connectionID, byte[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteBytes(data);
            var packetID = buffer.ReadInt();
            var length = buffer.ReadInt();
            var bts = buffer.ReadBytes(length);
            buffer.Dispose();
            GlyphsOnline_Server.HandleImages.SendImageToClients(bts, length, connectionID);
        }
    }
}
