/*
 * Listens on every local address at Port and hands each accepted TcpClient to ClientManager. Each
 * accept callback starts the next accept before registering its client, so accepting goes on while
 * one connection is set up.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Prime_Server
{
    static class ServerTCP
    {
        public const int Port = 5555;
        private static TcpListener serverSocket = new TcpListener(IPAddress.Any, Port);

        public static void InitializeNetwork()
        {
            serverSocket.Start();
            serverSocket.BeginAcceptTcpClient(OnClientConnect, null);
        }

        private static void OnClientConnect(IAsyncResult result)
        {
            TcpClient client = serverSocket.EndAcceptTcpClient(result);
            serverSocket.BeginAcceptTcpClient(OnClientConnect, null);
            ClientManager.CreateNewConnection(client);
        }
    }
}
