/*
 * Serializes server-to-client messages into ByteBuffer packets and passes them to
 * ClientManager.SendDataTo. Each message has a public async void method that queues its
 * Async-suffixed sibling on the thread pool and returns at once. The sibling does the work
 * synchronously: it writes a ServerPackets id as the first int, appends fields in the order the
 * client must read them, sends the bytes and disposes the buffer. Byte arrays go out as an int
 * count followed by the bytes, and collections are preceded by their item count. The wrappers
 * attach no failure continuation, so an exception thrown by a worker surfaces at the wrapper's
 * await rather than being reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prime_Server;

namespace Prime_Server
{
    static class DataSender
    {
        public static async void SendWelcomeMessage(int connectionID)
        {
            // Callers continue before the packet is built, so nothing here orders two back-to-back
            // sends relative to each other.
            await Task.Run(() => { SendWelcomeMessageAsync(connectionID); });
        }
        public static void SendWelcomeMessageAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SWelcomeMsg);
            buffer.WriteString("Welcome!");
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }

        public static async void SendLoginOK(string msg, int userID, string username, byte[] avatar, int connectionID)
        {
            await Task.Run(() => { SendLoginOKAsync(msg, userID, username, avatar, connectionID); });
        }
        public static void SendLoginOKAsync(string msg, int userID, string username, byte[] avatar, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SLoggedIn);
            buffer.WriteString(msg);
            buffer.WriteInteger(userID);
            buffer.WriteString(username);
            // The avatar must be non-null because its Length is read; an empty array sends a 0
            // count and no bytes. The full layout is id, msg, userID, username, avatar count,
            // avatar bytes, and finally the connection id echoed back.
            buffer.WriteInteger(avatar.Length);
            buffer.WriteBytes(avatar);
            buffer.WriteInteger(connectionID);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendUsernameTaken(int connectionID)
        {
            await Task.Run(() => { SendUsernameTakenAsync(connectionID); });
        }
        public static void SendUsernameTakenAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SUserNameTaken);
            // This is an id-only packet with no fields after it, so the id alone carries the
            // meaning, as with the email-taken, both-taken and verification-required packets
            // below.
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendEmailTaken(int connectionID)
        {
            await Task.Run(() => { SendEmailTakenAsync(connectionID); });
        }
        public static void SendEmailTakenAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SEmailTaken);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendEmailAndUserTaken(int connectionID)
        {
            await Task.Run(() => { SendEmailAndUserTakenAsync(connectionID); });
        }
        public static void SendEmailAndUserTakenAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SEmailAndUserTaken);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendVerificationRequiredMsg(int connectionID)
        {
            await Task.Run(() => { SendVerificationRequiredMsgAsync(connectionID); });
        }
        public static void SendVerificationRequiredMsgAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SVerificationRequired);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendVerificationStatus(int connectionID, bool status)
        {
            await Task.Run(() => { SendVerificationStatusAsync(connectionID, status); });
        }
        public static void SendVerificationStatusAsync(int connectionID, bool status)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendVerificationStatus);
            // The status bool is the only field after the id.
            buffer.WriteBool(status);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendLoginBad(int connectionID)
        {
            await Task.Run(() => { SendLoginBadAsync(connectionID); });
        }
        public static void SendLoginBadAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SLoggedInBad);
            buffer.WriteString("Incorrect login information.");
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendNoLoginRights(int connectionID)
        {
            await Task.Run(() => { SendNoLoginRightsAsync(connectionID); });
        }
        public static void SendNoLoginRightsAsync(int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SNoLoginRights);
            buffer.WriteString("You can not log in.");
            // Two fixed strings come before the echoed connection id, so the client must consume
            // both strings before the int.
            buffer.WriteString("You're ability to log in has been temporarily disabled.");
            buffer.WriteInteger(connectionID);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }

        public static async void SendBannedMsg(string title, string msg, int connectionID)
        {
            await Task.Run(() => { SendBannedMsgAsync(title, msg, connectionID); });
        }
        public static void SendBannedMsgAsync(string title, string msg, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            // Unlike SendNoLoginRights, the caller supplies both strings and no connection id is
            // appended.
            buffer.WriteInteger((int)ServerPackets.SBanStatus);
            buffer.WriteString(title);
            buffer.WriteString(msg);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendDataCounts(int friendCount, int recFriendRequestCount, int sentFriendRequestCount,
            int profilesCount, int viewSectionsCount, int connectionID)
        {
            await Task.Run(() => {
                SendDataCountsAsync(friendCount, recFriendRequestCount, sentFriendRequestCount,
                profilesCount, viewSectionsCount, connectionID); });
        }
        public static void SendDataCountsAsync(int friendCount, int recFriendRequestCount, int sentFriendRequestCount
            , int profilesCount, int viewSectionsCount, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            // Five unlabelled ints in a fixed order: friends, received requests, sent requests,
            // profiles, view sections. The client must read them in exactly this order.
            buffer.WriteInteger((int)ServerPackets.SSendDataCounts);
            buffer.WriteInteger(friendCount);
            buffer.WriteInteger(recFriendRequestCount);
            buffer.WriteInteger(sentFriendRequestCount);
            buffer.WriteInteger(profilesCount);
            buffer.WriteInteger(viewSectionsCount);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendImageData(byte[] imgData, int length, int connectionID)
        {
            await Task.Run(() => { SendImageDataAsync(imgData, length, connectionID); });
        }
        public static void SendImageDataAsync(byte[] imgData, int length, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendLoadAvatarData);
            // The prefix is the length argument, not imgData.Length, so callers must pass a length
            // equal to the array size or the client reads the wrong number of bytes.
            buffer.WriteInteger(length);
            buffer.WriteBytes(imgData);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendSearchUserResults(string user, byte[] avatar, int connectionID)
        {
            await Task.Run(() => { SendSearchUserResultsAsync(user, avatar, connectionID); });
        }
        public static void SendSearchUserResultsAsync(string user, byte[] avatar, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendProfileSearch);
            buffer.WriteString(user);
            // As in SendLoginOKAsync, the avatar must be non-null because its Length is read.
            buffer.WriteInteger(avatar.Length);
            buffer.WriteBytes(avatar);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }

        public static async void SendFriendRequest(int senderID, int receiverCon, string senderName, byte[] senderAvatar, string message)
        {
            await Task.Run(() => { SendFriendRequestAsync(senderID, receiverCon, senderName, senderAvatar, message); });
        }
        public static void SendFriendRequestAsync(int senderID, int receiverCon, string senderName, byte[] senderAvatar, string message)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendFriendRequest);
            buffer.WriteInteger(senderID);
            buffer.WriteString(senderName);
            buffer.WriteInteger(senderAvatar.Length);
            buffer.WriteBytes(senderAvatar);
            buffer.WriteString(message);
            // The packet goes to receiverCon rather than back to the sender; senderID and
            // senderName tell the recipient who asked.
            ClientManager.SendDataTo(receiverCon, buffer.ToArray());
            Console.WriteLine("Sending to " + receiverCon.ToString());
            buffer.Dispose();
        }
        public static async void SendFriendships(List<Tuple<int, string, byte[]>> friendList, int connectionID)
        {
            await Task.Run(() => { SendFriendshipsAsync(friendList, connectionID); });
        }
        public static void SendFriendshipsAsync(List<Tuple<int, string, byte[]>> friendList, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendFriendRequestAccepted);
            // The count goes first, so an empty list yields just the id and a zero. Each friend
            // adds an id, a name, an avatar count and the avatar bytes; two friends give the count
            // 2 followed by two such groups.
            buffer.WriteInteger(friendList.Count);
            for (int i = 0; i < friendList.Count; i++)
            {
                var friendID = friendList[i].Item1;
                var friendName = friendList[i].Item2;
                var friendAvatar = friendList[i].Item3;
                buffer.WriteInteger(friendID);
                buffer.WriteString(friendName);
                buffer.WriteInteger(friendAvatar.Length);
                buffer.WriteBytes(friendAvatar);
            }
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            Console.WriteLine("Sending friendships to " + connectionID.ToString());
            buffer.Dispose();
        }

        public static async void SendProfile(int userID, string name, byte[] avatarBts, int connectionID)
        {
            await Task.Run(() => { SendProfileAsync(userID, name, avatarBts, connectionID); });
        }
        public static void SendProfileAsync(int userID, string name, byte[] avatarBts, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendProfile);
            buffer.WriteInteger(userID);
            buffer.WriteString(name);
            // Layout is user id, name, then the avatar as count and bytes; avatarBts must be
            // non-null.
            buffer.WriteInteger(avatarBts.Length);
            buffer.WriteBytes(avatarBts);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendProfileCreated(string name, int connectionID)
        {
            await Task.Run(() => { SendProfileCreatedAsync(name, connectionID); });
        }
        public static void SendProfileCreatedAsync(string name, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendSelfProfileCreated);
            buffer.WriteString(name);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendProfileExists(string name, int connectionID)
        {
            await Task.Run(() => { SendProfileExistsAsync(name, connectionID); });
        }
        public static void SendProfileExistsAsync(string name, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            // Same layout as SendProfileCreatedAsync; only the packet id tells the two apart.
            buffer.WriteInteger((int)ServerPackets.SSendProfileAlreadyExists);
            buffer.WriteString(name);
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
        }
        public static async void SendDirectMessage(int sender_id, string sender_name, int message_type, string message_content,
            int receiver_connection, int sender_connection, byte[] avatarBytes, SortedList<int, Tuple<string, byte[]>> siteMetaData)
        {
            await Task.Run(() => { SendDirectMessageAsync(sender_id, sender_name, message_type, message_content,
             receiver_connection, sender_connection, avatarBytes, siteMetaData);
            });
        }
        public static void SendDirectMessageAsync(int sender_id, string sender_name, int message_type, string message_content,
            int receiver_connection, int sender_connection, byte[] avatarBytes, SortedList<int, Tuple<string, byte[]>> siteMetaData)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendMessage);
            buffer.WriteInteger(sender_id);
            buffer.WriteString(sender_name);
            buffer.WriteInteger(message_type);
            buffer.WriteString(message_content);
            buffer.WriteInteger(avatarBytes.Length);
            buffer.WriteBytes(avatarBytes);
            // Metadata follows the avatar as a count, then for each entry a string and a
            // length-prefixed byte array. SortedList.Values yields the entries in ascending key
            // order, and the keys themselves are not sent.
            buffer.WriteInteger(siteMetaData.Count);
            for (int i = 0; i < siteMetaData.Values.Count; i++)
            {
                buffer.WriteString(siteMetaData.Values[i].Item1);
                buffer.WriteInteger(siteMetaData.Values[i].Item2.Length);
                buffer.WriteBytes(siteMetaData.Values[i].Item2);
            }
            Console.WriteLine(receiver_connection);
            // A receiver_connection of 0 sends the packet back to the sender only. Any other value
            // sends it to the sender first and then the same bytes to that receiver.
            if (receiver_connection != 0)
            {
                ClientManager.SendDataTo(sender_connection, buffer.ToArray());
                ClientManager.SendDataTo(receiver_connection, buffer.ToArray());
            } else
            {
                ClientManager.SendDataTo(sender_connection, buffer.ToArray());
            }
            buffer.Dispose();
            Console.WriteLine(message_content);
        }
        public static async void SendChatHistory(List<Tuple<int, string, string>> messages, SortedList<int, Tuple<string, byte[]>> siteMetaData, int connectionID)
        {
            await Task.Run(() => { SendChatHistoryAsync(messages, siteMetaData, connectionID); });
        }
        public static void SendChatHistoryAsync(List<Tuple<int, string, string>> messages, SortedList<int, Tuple<string, byte[]>> siteMetaData, int connectionID)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.WriteInteger((int)ServerPackets.SSendMessageHistory);
            // Both counts precede both lists, so the client reads the two counts before any
            // entries. With 2 messages and 1 metadata entry, the packet is the id, 2 and 1, then
            // two int-string-string messages, then one string plus length-prefixed bytes.
            buffer.WriteInteger(messages.Count);
            buffer.WriteInteger(siteMetaData.Count);
            foreach (var message in messages)
            {
                buffer.WriteInteger(message.Item1);
                buffer.WriteString(message.Item2);
                buffer.WriteString(message.Item3);
            }
            // Same metadata encoding as SendDirectMessageAsync: key order, with no keys sent.
            for (int i = 0; i < siteMetaData.Count; i++)
            {
                buffer.WriteString(siteMetaData.Values[i].Item1);
                buffer.WriteInteger(siteMetaData.Values[i].Item2.Length);
                buffer.WriteBytes(siteMetaData.Values[i].Item2);
            }
            ClientManager.SendDataTo(connectionID, buffer.ToArray());
            buffer.Dispose();
            Console.WriteLine("Sent Messages");
        }

    }
}
