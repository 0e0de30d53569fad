using System.Net;
using System.Net.Sockets;
using SuperSocket.ClientEngine;

namespace ChatClient
{
    /// <summary>
    /// An AsyncTcpSession that reports every connect. SuperSocket.ClientEngine 0.9.0 drops a
    /// connect that completes at once, as one on loopback can: neither Connected nor Error came.
    /// </summary>
    internal class ConnectingTcpSession : AsyncTcpSession
    {
        public override void Connect(EndPoint remoteEndPoint)
        {
            var e = new SocketAsyncEventArgs { RemoteEndPoint = remoteEndPoint };
            e.Completed += OnConnectCompleted;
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
