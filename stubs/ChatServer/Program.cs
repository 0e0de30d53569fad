// A stand-in for the chat server, not the real one: on 127.0.0.1 at the port given, it writes
// each packet that a client sends to every connected client, the sender included.
using System.Net;
using System.Net.Sockets;

var clients = new List<NetworkStream>();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var stream = listener.AcceptTcpClient().GetStream();
    lock (clients) clients.Add(stream);
    _ = Task.Run(() => Serve(stream));
}

void Serve(NetworkStream stream)
{
    try
    {
        var header = new byte[4];
        while (true)
        {
            stream.ReadExactly(header);
            var packet = new byte[BitConverter.ToInt32(header)];
            header.CopyTo(packet, 0);
            stream.ReadExactly(packet, 4, packet.Length - 4);
            lock (clients)
                foreach (var client in clients)
                    try { client.Write(packet); } catch (IOException) { } // its own reader drops it
        }
    }
    catch (Exception) { } // closed, reset or a broken length: the client is dropped
    lock (clients) clients.Remove(stream);
    stream.Dispose();
}
