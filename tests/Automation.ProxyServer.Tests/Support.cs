/*
 * ProxyFixture starts one ProxyServer on a background thread for the "proxy" collection. It
 * records the server's bound, lost and received events in lists, each guarded by its own lock, and
 * WaitFor polls such a list until a condition holds. Client is a raw TCP connection to the proxy.
 * It offers text round trips, fixed-length reads, close detection, and WebSocket handshakes and
 * frames, so one class serves both the broker and the WebSocket tests.
 */
namespace Automation.ProxyServer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The proxy started as the program starts it, with the events it raised.
    /// </summary>
    public sealed class ProxyFixture : IDisposable
    {
        public readonly ProxyServer Server = new ProxyServer();
        public readonly List<string> Bound = new List<string>();
        public readonly List<string> Lost = new List<string>();
        public readonly List<string> Received = new List<string>();

        public ProxyFixture()
        {
            // Handlers run on server threads, so each one adds under the list's lock, and tests
            // read under the same lock.
            this.Server.OnServiceBound += (clientID, serviceID) => { lock (this.Bound) this.Bound.Add(clientID + " " + serviceID); };
            this.Server.OnLostConnection += (clientID, serviceID) => { lock (this.Lost) this.Lost.Add(clientID); };
            this.Server.OnDataReceive += data => { lock (this.Received) this.Received.Add(data); };
            new Thread(this.Server.Start) { IsBackground = true }.Start();
            // Half a second lets the server start listening before the first test connects.
            Thread.Sleep(500);
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Checks up to 50 times, 100 ms apart, for about 5 s in all, then checks once more for
            // the result. A condition that turns true at the third check returns after 200 ms.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            this.Server.Stop();
        }
    }

    [CollectionDefinition("proxy")]
    public class ProxyCollection : ICollectionFixture<ProxyFixture>
    {
    }

    /// <summary>
    /// A plain TCP client of the proxy on 127.0.0.1:4530.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        /// <summary>
        /// A missing reply fails the read after 5 s instead of hanging.
        /// </summary>
        private readonly TcpClient tcp = new TcpClient("127.0.0.1", 4530) { ReceiveTimeout = 5000 };
        private string id;

        public Client()
        {
            // The proxy treats a socket with unread data as dropped when the next client
            // connects, so every client is accepted before anything is sent.
            Thread.Sleep(300);
        }

        public Stream Stream
        {
            get { return this.tcp.GetStream(); }
        }

        public string Id
        {
            // The ID is cached after the first ECHO round trip, and stripping the 5-character
            // "ECHO:" leaves the ID.
            get { return this.id ?? (this.id = this.Ask("ECHO").Substring(5)); }
        }

        public void Send(string text)
        {
            this.Write(Encoding.UTF8.GetBytes(text));
        }

        public void Write(byte[] data)
        {
            this.Stream.Write(data, 0, data.Length);
        }

        /// <summary>Sends a message that has no answer, and lets the proxy take it alone.</summary>
        public void Tell(string text)
        {
            this.Send(text);
            Thread.Sleep(300);
        }

        public string Ask(string text)
        {
            this.Send(text);
            return this.Receive();
        }

        public string Receive()
        {
            byte[] buffer = new byte[65536];
            // This is a single Read, so the text is whatever that read returned, up to 64 KiB, not
            // a framed message.
            return Encoding.UTF8.GetString(buffer, 0, this.Stream.Read(buffer, 0, buffer.Length));
        }

        public byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = this.Stream.Read(data, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return data;
        }

        /// <summary>True when the proxy ends the connection.</summary>
        public bool Ended()
        {
            try
            {
                // Drains until Read returns 0, which is an orderly close.
                while (this.Stream.Read(new byte[4096], 0, 4096) > 0)
                {
                }
                return true;
            }
            catch (IOException ex)
            {
                // A reset also counts as ended. Other IO errors, such as the 5 s timeout, give
                // false.
                return ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        /// <summary>Sends an RFC 6455 opening request and returns the reply's head.</summary>
        public string Upgrade(string key, string version = "13", string origin = null, string upgrade = "Upgrade: websocket\r\n")
        {
            // An empty upgrade leaves out the Upgrade header and a null origin leaves out Origin,
            // which the refused-handshake cases use.
            this.Send("GET /chat HTTP/1.1\r\nHost: 127.0.0.1:4530\r\n" + upgrade + "Connection: Upgrade\r\nSec-WebSocket-Key: " + key
                + "\r\nSec-WebSocket-Version: " + version + "\r\n" + (origin == null ? "" : "Origin: " + origin + "\r\n") + "\r\n");
            StringBuilder head = new StringBuilder();
            int b;
            // Reads one byte at a time so nothing past the blank line is consumed. A close before
            // any byte yields "".
            while (!head.ToString().EndsWith("\r\n\r\n") && (b = this.Stream.ReadByte()) >= 0)
                head.Append((char)b);
            return head.ToString();
        }

        /// <summary>A masked client frame.</summary>
        public static byte[] Frame(int opcode, byte[] payload)
        {
            // 0x80 sets FIN, and the opcode fills the low bits.
            List<byte> frame = new List<byte> { (byte)(0x80 | opcode) };
            // The second byte carries the mask bit plus the length: up to 125 inline, 126 followed
            // by 2 big-endian bytes, or 127 followed by 8. For example, 300 gives 0xFE, 0x01,
            // 0x2C, and 70000 gives 0xFF, four zeros, then 0x00, 0x01, 0x11, 0x70, the int's
            // BitConverter bytes reversed.
            if (payload.Length < 126)
                frame.Add((byte)(0x80 | payload.Length));
            else if (payload.Length <= ushort.MaxValue)
                frame.AddRange(new byte[] { 0x80 | 126, (byte)(payload.Length >> 8), (byte)payload.Length });
            else
                frame.AddRange(new byte[] { 0x80 | 127, 0, 0, 0, 0 }.Concat(BitConverter.GetBytes(payload.Length).Reverse()));
            byte[] mask = { 0x12, 0x34, 0x56, 0x78 };
            frame.AddRange(mask);
            // Byte i is XORed with mask[i % 4]. For 'a' at index 0 that is 0x61 ^ 0x12 = 0x73.
            frame.AddRange(payload.Select((b, i) => (byte)(b ^ mask[i % 4])));
            return frame.ToArray();
        }

        /// <summary>Reads one unmasked server frame: its opcode and its payload as text.</summary>
        public Tuple<int, string> ReadFrame()
        {
            byte[] head = this.ReadExactly(2);
            // Server frames are unmasked, so no mask key follows the length.
            int length = head[1] & 0x7F;
            // Extended lengths are folded big-endian. For example, 0x01, 0x2C gives 1 << 8 | 44 =
            // 300.
            if (length == 126)
                length = this.ReadExactly(2).Aggregate(0, (n, b) => n << 8 | b);
            else if (length == 127)
                length = this.ReadExactly(8).Aggregate(0, (n, b) => n << 8 | b);
            // The opcode is the low four bits of the first byte.
            return Tuple.Create(head[0] & 0x0F, Encoding.UTF8.GetString(this.ReadExactly(length)));
        }

        public void Dispose()
        {
            this.tcp.Close();
        }
    }
}
