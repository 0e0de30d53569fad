// Chats through ChatSocket: each line typed is sent as one packet, each packet received printed.
// Usage: dotnet run --project example -- <address> <port>
using System.Text;
using ChatClient;

var socket = new ChatSocket();
var connected = new ManualResetEventSlim();
var closed = new ManualResetEventSlim();
var failed = false;
socket.Connected += (s, e) => { Console.WriteLine("connected"); connected.Set(); };
socket.Closed += (s, e) => { Console.WriteLine("closed"); closed.Set(); };
socket.Error += (s, e) =>
{
    Console.WriteLine("error: " + ((SuperSocket.ClientEngine.ErrorEventArgs)e).Exception.Message);
    failed = true;
    connected.Set();
};
socket.ReceiveDataComplete = data => Console.WriteLine(Encoding.UTF8.GetString(data, 8, data.Length - 8));

if (!socket.Connect(args[0], int.Parse(args[1]))) return 1;
connected.Wait();
if (failed) return 1;
string line;
while ((line = Console.ReadLine()) != null)
{
    var text = Encoding.UTF8.GetBytes(line);
    var packet = new byte[8 + text.Length]; // total length, 4 zero bytes, text
    BitConverter.GetBytes(packet.Length).CopyTo(packet, 0);
    text.CopyTo(packet, 8);
    socket.Send(packet);
}
socket.Close();
closed.Wait();
return 0;
