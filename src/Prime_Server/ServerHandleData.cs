/*
 * Reassembles a TCP connection's bytes into packets and runs the handler for each one. HandleData
 * joins the client's leftover bytes with the new data, cuts off every whole packet, looks up its
 * handler by the packet's first int, and stores any remaining partial packet back on the client
 * for the next call. The table maps each ClientPackets value to its DataReceiver method.
 */
using System;
using System.Collections.Generic;

namespace Prime_Server
{
    static class ServerHandleData
    {
        public delegate void Packet(int connectionID, byte[] data);
        /// <summary>
        /// An id with no entry here is skipped silently in HandleData, so its packet is consumed
        /// and dropped.
        /// </summary>
        private static Dictionary<int, Packet> packets = new Dictionary<int, Packet>
        {
            { (int)ClientPackets.CHelloServer, DataReceiver.HandleHelloServer },
            { (int)ClientPackets.CLoaded, DataReceiver.Loaded },
            { (int)ClientPackets.CConnectionVerified, DataReceiver.HandleConnectionVerified },
            { (int)ClientPackets.CLogin, DataReceiver.HandleLogin },
            { (int)ClientPackets.CLogout, DataReceiver.HandleLogout },
            { (int)ClientPackets.CVerifyAccount, DataReceiver.HandleVerifyAccount },
            { (int)ClientPackets.CRegister, DataReceiver.Register },
            { (int)ClientPackets.CProfile, DataReceiver.ReceiveProfile },
            { (int)ClientPackets.CProfileSearch, DataReceiver.ReceiveProfileSearch },
            { (int)ClientPackets.CFriendRequest, DataReceiver.ReceiveFriendRequest },
            { (int)ClientPackets.CFriendResponse, DataReceiver.HandleFriendResponse },
            { (int)ClientPackets.CProfileCreation, DataReceiver.HandleProfileCreation },
            { (int)ClientPackets.CChatMessage, DataReceiver.HandleChatMessage },
            { (int)ClientPackets.CGetChatHistory, DataReceiver.GetChatHistory },
            { (int)ClientPackets.CCharacterCreation, DataReceiver.HandleCharacterCreation },
            { (int)ClientPackets.CCharacterDeletion, DataReceiver.HandleCharacterDeletion },
            { (int)ClientPackets.CDisconnect, DataReceiver.Disconnect },
            { (int)ClientPackets.CImageUpdate, DataReceiver.HandleImageUpdate },
            { (int)ClientPackets.CImageSubmition, DataReceiver.HandleImageSubmitions },
            { (int)ClientPackets.CCharacterMove, DataReceiver.HandleCharacterMove },
        };

        /// <summary>
        /// Each packet is an int byte count and that many bytes. The bytes of a packet that is not
        /// whole yet stay in the client's buffer until the rest arrives.
        /// </summary>
        public static void HandleData(int connectionID, byte[] data)
        {
            Client client = ClientManager.clients[connectionID];
            ByteBuffer buffer = new ByteBuffer();
            if (client.buffer != null)
                buffer.WriteBytes(client.buffer.ToArray());
            buffer.WriteBytes(data);
            client.buffer = null;

            // Peeking the length keeps the position on the prefix until the whole packet is there.
            // Example: with 6 bytes held and a prefix of 12, 6-4=2 is less than 12, so the loop
            // stops and all 6 bytes are kept.
            while (buffer.Length() >= 4 && buffer.Length() - 4 >= buffer.ReadInt(true))
            {
                // The handler gets the packet without its length prefix, so its first 4 bytes are
                // the packet id itself.
                byte[] packet = buffer.ReadBytes(buffer.ReadInt());
                Packet handler;
                if (packets.TryGetValue(BitConverter.ToInt32(packet, 0), out handler))
                    handler(connectionID, packet);
            }
            // Anything left here is an incomplete packet, including a lone prefix of 1 to 3 bytes.
            if (buffer.Length() > 0)
            {
                client.buffer = new ByteBuffer();
                client.buffer.WriteBytes(buffer.ReadBytes(buffer.Length()));
            }
            buffer.Dispose();
        }
    }
}
