using Cuddle_Room_Server.Extensions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Prime_Server
{
	static class ClientManager
	{
		// Concurrent, because the accept callback and the handlers on pool threads add, remove and
		// enumerate them at the same time.
		public static ConcurrentDictionary<int, Client> clients = new ConcurrentDictionary<int, Client>();
		public static ConcurrentDictionary<int, bool> verifiedConnections = new ConcurrentDictionary<int, bool>();
		public static Client cl = new Client();
		public const int VerificationDelay = 5000;
		public static void CreateNewConnection(TcpClient tempClient)
		{
			Client newClient = new Client();
			newClient.socket = tempClient;
			// The remote port is the connection ID. Clients on two hosts can share a port, so a taken
			// ID gets 65536 added until it is unique among current clients.
			newClient.connectionID = ((System.Net.IPEndPoint)tempClient.Client.RemoteEndPoint).Port;
			// Added before Start, so that the handler of a packet that arrives at once finds it.
			while (!clients.TryAdd(newClient.connectionID, newClient))
				newClient.connectionID += 65536;
			verifiedConnections[newClient.connectionID] = false;
			newClient.Start();
			Task.Delay(VerificationDelay).ContinueWith(t => VerifyConnection(newClient.connectionID));
			DataSender.SendWelcomeMessage(newClient.connectionID);
		}

		public static void RemoveConnection(int connectionID)
		{
			clients.TryRemove(connectionID, out _);
		}

		public static void VerifyConnection(int connectionID)
		{
				
			// The indexers throw KeyNotFoundException when the ID is missing from either
			// dictionary.
			if (verifiedConnections[connectionID] == false && ClientManager.clients[connectionID].socket.Connected)
			{
				Client.CloseConnection(connectionID);
			}
		}

		public static void SendDataTo(int connectionID, byte[] data)
		{
			// A connection that has already been dropped gets nothing. The client is looked up
			// once, so that a drop between a check and the write cannot make the write throw.
			Client client;
			if (!clients.TryGetValue(connectionID, out client))
				return;

			ByteBuffer buffer = new ByteBuffer();
			// The prefix is the payload's byte count, so a 10-byte payload is sent as 10 followed
			// by those bytes.
			buffer.WriteInteger(data.GetUpperBound(0) - data.GetLowerBound(0) + 1);
			buffer.WriteBytes(data);


			client.stream.BeginWrite(buffer.ToArray(), 0, buffer.ToArray().Length, null, null);
			buffer.Dispose();
		}
	}

}
