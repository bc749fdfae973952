/*
 * Routes a chat message to its receiver: SendMessage looks up the receiver's session and, for the
 * server-message type, passes everything to DataSender.SendDirectMessage.
 */
using Cuddle_Room_Server.Extensions;
using Prime_Server;
using System;
using System.Collections.Generic;

namespace GlyphsOnline_Server
{
    class ChatHandler
	{
        /// <summary>
        /// Values follow declaration order from 0, and message_type is compared to them as an int,
        /// so ServerMessage is 0.
        /// </summary>
        public enum MessageTypes
        {
            ServerMessage,
            UserDM,
            Emote,
            ServerAnnouncement,
            AdminAnnouncement,
            GM,
            Admin
        }

        public static void SendMessage(int receiver_id, int sender_id, string sender_name, int message_type, string message_content, int sender_connection, byte[] avatarBytes, SortedList<int, System.Tuple<String, byte[]>> siteMetaData)
        {
            int receiver_session = DatabaseQueries.FetchUserSession(receiver_id);
            

            switch (message_type)
            {
                case (int)MessageTypes.ServerMessage:
                    DataSender.SendDirectMessage(sender_id, sender_name, message_type, message_content, receiver_session, sender_connection, avatarBytes, siteMetaData);
                    break;
            }
        }

    }
}
