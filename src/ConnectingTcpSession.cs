/*
 * Starts a TCP connect with the static Socket.ConnectAsync and passes its outcome to the base
 * session's ProcessConnect, however the connect completes.
 */
using System.Net;
using System.Net.Sockets;
using SuperSocket.ClientEngine;

namespace ChatClient
{
    // Reports every connect: SuperSocket 0.9.0 drops one that completes at once.
    internal class ConnectingTcpSession : AsyncTcpSession
    {
        public override void Connect(EndPoint remoteEndPoint)
        {
            var e = new SocketAsyncEventArgs { RemoteEndPoint = remoteEndPoint };
            e.Completed += OnConnectCompleted;
            // False means it finished synchronously and Completed will never fire, so the handler
            // runs here.
            if (!Socket.ConnectAsync(SocketType.Stream, ProtocolType.Tcp, e))
                OnConnectCompleted(null, e);
        }

        private void OnConnectCompleted(object sender, SocketAsyncEventArgs e)
        {
            e.Completed -= OnConnectCompleted;
            ProcessConnect(e.ConnectSocket, null, e, null);
        }
    }
}
