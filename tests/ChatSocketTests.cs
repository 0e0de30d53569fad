/*
 * Tests ChatSocket in two ways: against a loopback echo listener for connect, send, receive and
 * close, and by calling its OnDataReceived and OnClosed handlers directly with hand-cut byte
 * ranges. Each packet carries its total length in its first four bytes, so tests can split or join
 * packets at any offset and expect each one delivered whole and in order.
 */
using System.Net;
using System.Net.Sockets;
using SuperSocket.ClientEngine;
using Xunit;

namespace ChatClient.Tests
{
    public class ChatSocketTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        // Total length (header included), 4 header bytes the library does not read, then the body.
        static byte[] Packet(int bodySize)
        {
            var p = new byte[8 + bodySize];
            BitConverter.GetBytes(p.Length).CopyTo(p, 0);
            // Filling from index 4 on makes bytes differ by position, so a misaligned delivery
            // would not match; Packet(3) is 11 bytes: its length field, then 4 to 10.
            for (int i = 4; i < p.Length; i++) p[i] = (byte)i;
            return p;
        }

        /// <summary>
        /// Feeds a slice of data as if it had just arrived on the socket, without touching the
        /// network.
        /// </summary>
        static void Feed(ChatSocket socket, byte[] data, int offset, int length) =>
            socket.OnDataReceived(null, new DataEventArgs { Data = data, Offset = offset, Length = length });

        static List<byte[]> Collect(ChatSocket socket)
        {
            var got = new List<byte[]>();
            socket.ReceiveDataComplete = got.Add;
            return got;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendsAndReceivesPacketsThenCloses(bool byHostName)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() =>
            {
                using var peer = listener.AcceptTcpClient();
                var stream = peer.GetStream();
                stream.CopyTo(stream); // echo until the client closes
            });

            var socket = new ChatSocket();
            var connected = new ManualResetEventSlim();
            var closed = new ManualResetEventSlim();
            // Counts down once per delivered packet, so the wait ends only after both echoes are
            // back.
            var received = new CountdownEvent(2);
            var got = new List<byte[]>();
            socket.Connected += (s, e) => connected.Set();
            socket.Closed += (s, e) => closed.Set();
            socket.ReceiveDataComplete = d => { got.Add(d); received.Signal(); };

            if (byHostName) socket.ConnectHost("localhost", port);
            else Assert.True(socket.Connect("127.0.0.1", port));
            Assert.True(connected.Wait(Timeout));

            byte[] first = Packet(3), second = Packet(1500);
            Assert.True(socket.Send(first));
            Assert.True(socket.Send(second));
            Assert.True(received.Wait(Timeout));
            // xUnit compares the byte arrays by content, so this checks the order and every byte
            // of both packets.
            Assert.Equal(new[] { first, second }, got.ToArray());

            socket.Close();
            Assert.True(closed.Wait(Timeout));
            listener.Stop();
        }

        [Fact]
        public void ConnectWhereNothingListensRaisesError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves a port that was just valid with nothing listening on
            // it.
            listener.Stop();

            var socket = new ChatSocket();
            var error = new ManualResetEventSlim();
            socket.Error += (s, e) => error.Set();
            // The return value is left unchecked; the failure is expected through the Error event.
            socket.Connect("127.0.0.1", port);
            Assert.True(error.Wait(Timeout));
        }

        [Fact]
        public void SplitAndBatchedPacketsComeOutWholeOnceThoughTheHandlerThrows()
        {
            var socket = new ChatSocket();
            var got = new List<byte[]>();
            int errors = 0;
            socket.Error += (s, e) => errors++;
            socket.ReceiveDataComplete = d => { got.Add(d); throw new InvalidOperationException(); };
            byte[] a = Packet(10), b = Packet(20), c = Packet(0);
            var stream = a.Concat(b).Concat(c).ToArray();

            Feed(socket, stream, 0, 5);                   // inside a's header
            Feed(socket, stream, 5, 20);                  // rest of a, b's header in part
            Feed(socket, stream, 25, 15);                 // inside b's body
            Feed(socket, stream, 40, stream.Length - 40); // rest of b, all of c
            Assert.Equal(new[] { a, b, c }, got.ToArray());
            // Each throw from the handler is expected to reach Error once and not stop the packets
            // after it.
            Assert.Equal(3, errors);
        }

        [Fact]
        public void NonPositiveLengthOrCloseDropsBufferedBytes()
        {
            var socket = new ChatSocket();
            var got = Collect(socket);
            var good = Packet(4);
            // The first eight zero bytes form a header whose length field is 0.
            var chunk = new byte[8].Concat(good.Take(6)).ToArray(); // length 0, then part of good

            Feed(socket, chunk, 0, chunk.Length);
            Assert.Empty(got);
            // Good comes out whole only if the six bytes buffered after the bad header were
            // dropped along with it.
            Feed(socket, good, 0, good.Length);
            Feed(socket, good, 0, 6);
            // Closing should discard the six buffered bytes, or the next full packet would be
            // misread.
            socket.OnClosed(null, EventArgs.Empty);
            Feed(socket, good, 0, good.Length);
            Assert.Equal(new[] { good, good }, got.ToArray());
        }

        [Fact]
        public void ChunkThatOverflowsWithBufferedBytesIsKept()
        {
            var socket = new ChatSocket();
            var got = Collect(socket);
            // Big totals 81920 bytes; both packets must still come out when big's last 10 bytes
            // and all of small arrive while 81910 bytes are buffered.
            byte[] big = Packet(80 * 1024 - 8), small = Packet(12);
            var stream = big.Concat(small).ToArray();

            Feed(socket, stream, 0, big.Length - 10);
            Feed(socket, stream, big.Length - 10, 10 + small.Length);
            Assert.Equal(new[] { big, small }, got.ToArray());
        }
    }
}
