/*
 * Wraps a SuperSocket TCP session and splits its incoming byte stream into length-prefixed
 * messages. Connect or ConnectHost creates a new session and routes its connect, close, error and
 * data events through the On methods to the public delegates. OnDataReceived collects chunks in
 * receivedBuffer, with bufferpos marking the fill level, and passes each complete message to
 * ReceiveDataComplete.
 */
using System;
using System.Net;
using System.Net.Sockets;
using SuperSocket.ClientEngine;

namespace ChatClient
{
    public class ChatSocket
    {
        public delegate void ReceiveDataCompleteDelegate(byte[] data);
        /// <summary>
        /// 80 KB sets both the starting buffer size and the largest message length OnDataReceived
        /// accepts.
        /// </summary>
        private const int defaultBufferSize = 1024 * 80;
        private byte[] receivedBuffer = new byte[defaultBufferSize];
        private int currentBufferSize = defaultBufferSize;
        /// <summary>
        /// A length is read only once at least these eight unread bytes are buffered.
        /// </summary>
        private const int FixedHeaderSize = sizeof (int)*2;

        private AsyncTcpSession session;
        
        public bool IsConnected
        {
            get
            {
                if(session == null) return false;
                return session.IsConnected;
            }
        }

        public EventHandler  Connected;
        public EventHandler  Closed;
        public EventHandler  Error;
        public ReceiveDataCompleteDelegate ReceiveDataComplete;

        /// <summary>
        /// Count of bytes at the start of receivedBuffer not yet delivered as messages.
        /// </summary>
        private int bufferpos = 0;

        public bool IsAutoReconnect = false;

        public ChatSocket()
        {
        }

        public bool Connect(string ip, int port)
        {
            // Resolves the name synchronously and uses only the first address returned.
            var hostAddresses = Dns.EndGetHostAddresses(Dns.BeginGetHostAddresses(ip, null, null));
            if(hostAddresses.Length == 0) 
                return false;
            var endpoint = new IPEndPoint(hostAddresses[0], port);
            this.session = new ConnectingTcpSession();
            session.Connected += OnConnected;
            session.Closed += OnClosed;
            session.DataReceived += OnDataReceived;
            session.Error += OnError;
            session.Connect(endpoint);
            // True means the attempt was started; its outcome comes through the handlers wired
            // above.
            return true;
        }

        public void ConnectHost(string host, int port)
        {
            // Name resolution is left to the session here.
            var endpoint = new DnsEndPoint(host, port);
            this.session = new ConnectingTcpSession();
            session.Connected += OnConnected;
            session.Closed += OnClosed;
            session.DataReceived += OnDataReceived;
            session.Error += OnError;
            session.Connect(endpoint);
        }

        public void Close()
        {
            if(session != null)
                session.Close();
        }

        public bool Send(byte[] data)
        {
            try
            {
                if(session != null){
                    session.Send(new ArraySegment<byte>(data));
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void OnConnected(object sender, EventArgs e)
        {
            if (Connected != null) Connected(sender, e);
        }

        public void OnClosed(object sender, EventArgs e)
        {
            bufferpos = 0; // the next connection starts a new stream
            if (Closed != null) Closed(sender, e);
        }

        public void OnError(object sender, EventArgs e)
        {
            if (Error != null) Error(sender, e);
        }

        public void OnDataReceived(object sender, DataEventArgs e)
        {
            try
            {
                // The buffer grows to take a chunk that would overflow it beside buffered bytes.
                if (bufferpos + e.Length > receivedBuffer.Length)
                {
                    // The buffer only grows and never shrinks.
                    Array.Resize(ref receivedBuffer, bufferpos + e.Length);
                }

                Buffer.BlockCopy(e.Data, e.Offset, receivedBuffer, bufferpos, e.Length);
                bufferpos += e.Length;

                int tmSize = 0;
                // With 30 bytes buffered, a 20-byte message is delivered and tmSize becomes 20;
                // the next prefix says 16 but only 10 bytes remain, so the loop breaks and those
                // 10 bytes are kept.
                while (bufferpos - tmSize >= FixedHeaderSize)
                {
                    // The leading int is the whole message length with its prefix, read in machine
                    // byte order, and the delivered array keeps that prefix.
                    int msgSize = BitConverter.ToInt32(receivedBuffer, tmSize);
                    // A length that is not positive or is over 80 KB means the framing is lost, so
                    // all buffered bytes are dropped.
                    if (msgSize <= 0 || msgSize > currentBufferSize)
                    {
                        bufferpos = 0;
                        return;
                    }
                    if (msgSize > bufferpos - tmSize)
                        break; //当前缓冲区的数据不够一个完整的数据包, 退出
                    var buf = new byte[msgSize];
                    Buffer.BlockCopy(receivedBuffer, tmSize, buf, 0, buf.Length);
                    tmSize += msgSize; //累加已读取的块大小

                    // Handler exceptions go to Error so later messages in the buffer are still
                    // delivered.
                    try { if (ReceiveDataComplete != null) ReceiveDataComplete(buf); }
                    catch (Exception ex) { OnError(sender, new ErrorEventArgs(ex)); }
                }
                bufferpos -= tmSize; //tmpSize为已读取的数据

                if (tmSize > 0 && bufferpos > 0)
                {
                    // Moving the leftover partial message to offset 0 puts the next length prefix
                    // where the loop reads first.
                    Buffer.BlockCopy(receivedBuffer, tmSize, receivedBuffer, 0, bufferpos);
                }
            }
            catch
            {
            }
        }
    }
}
