using Cuddle_Room_Server.Extensions;
using Infinite_Roleplay_Server.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using GlyphsOnline_Server;

namespace Prime_Server
{
	public class Client
	{
		public int connectionID;
		public TcpClient socket;
		public NetworkStream stream;
		private byte[] recBuffer;
		public ByteBuffer buffer;

		public void Start()
		{
			socket.SendBufferSize = 65535;
			socket.ReceiveBufferSize = 65535;
			stream = socket.GetStream();
			recBuffer = new byte[65535];
			// The read length is ReceiveBufferSize, so recBuffer must be at least that large. Both
			// are 65535 here.
			stream.BeginRead(recBuffer, 0, socket.ReceiveBufferSize, OnReceiveData, null);
			string[] data = { "Incomming connection from:" + socket.Client.RemoteEndPoint.ToString() };
			General.WriteColoredLines(data, ConsoleColor.Cyan);
		}

		private void OnReceiveData(IAsyncResult result)
		{
			try
			{
				int readBytes = stream.EndRead(result);

				// A zero-byte read means the peer closed. The client entry, session and account
				// are all removed.
				if (readBytes <= 0)
				{
					CloseConnection(connectionID);
					DatabaseQueries.accounts.Remove(connectionID);
					return;
				}
				else
				{
					// The bytes are copied because recBuffer is reused by the next BeginRead.
					byte[] newBytes = new byte[readBytes];
					Array.Copy(recBuffer, newBytes, readBytes);
					ServerHandleData.HandleData(connectionID, newBytes);
					// The next read starts only after HandleData returns, so each client's data is
					// handled one chunk at a time.
					stream.BeginRead(recBuffer, 0, socket.ReceiveBufferSize, OnReceiveData, null);
				}
			}
			catch (Exception)
			{
				// A failed read (a reset, for one) drops the connection as a zero-byte read does.
				CloseConnection(connectionID);
				DatabaseQueries.accounts.Remove(connectionID);
			}
		}

		/// <summary>
		/// Failures are written to the console, not thrown to the caller. The socket of a client
		/// that is still in ClientManager.clients is closed.
		/// </summary>
		public static void CloseConnection(int connectionID)
		{
			try
			{
				Client client;
				if (ClientManager.clients.TryRemove(connectionID, out client))
					client.socket.Close();
				DatabaseQueries.RemoveUserSession(connectionID);
				string[] lines = { "Connection:" + connectionID.ToString() + " closed." };
				General.WriteColoredLines(lines, ConsoleColor.White);
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to disconnect user: "+e.Message);
			}	
		}
	}
}
