/*
 * Checks the proxy's WebSocket side: the handshake reply and accept key, the ClientID frame sent
 * after it, and echo, ping and close handling. It also covers refused handshakes, subprotocol
 * choice, and DataFrame parsing and re-framing for each length form. The live tests use Client
 * against the shared proxy. The frame and subprotocol checks call DataFrame and ServerHandshake
 * directly.
 */
namespace Automation.ProxyServer.Tests
{
    using System;
    using System.Linq;
    using System.Text;
    using Automation.ProxyServer.RFC;
    using Xunit;

    [Collection("proxy")]
    public class WebSocketTests
    {
        private const string Key = "dGhlIHNhbXBsZSBub25jZQ==";

        public WebSocketTests(ProxyFixture proxy)
        {
        }

        [Fact]
        public void WebSocketClientIsUpgradedAndServedWithFrames()
        {
            using (Client client = new Client())
            {
                string reply = client.Upgrade(Key);
                Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", reply);
                // The expected accept value comes from ComputeAcceptKey for this key.
                Assert.Contains("Sec-WebSocket-Accept: " + WebSocketHandshakeHandler.ComputeAcceptKey(Key) + "\r\n", reply);
                // The first frame after the handshake must be a text frame (opcode 1) carrying
                // "ClientID:" and the ID.
                Tuple<int, string> clientId = client.ReadFrame();
                Assert.Equal(1, clientId.Item1);
                Assert.StartsWith("ClientID:", clientId.Item2);

                client.Write(Client.Frame(1, Encoding.UTF8.GetBytes("ECHO")));
                // "ClientID:" is 9 characters, so Substring(9) is the ID the echo must carry.
                Assert.Equal(Tuple.Create(1, "ECHO:" + clientId.Item2.Substring(9)), client.ReadFrame());

                client.Write(Client.Frame(9, Encoding.UTF8.GetBytes("are you there")));
                // A ping (9) must be answered by a pong (0xA) with the same payload.
                Assert.Equal(Tuple.Create(0xA, "are you there"), client.ReadFrame());

                client.Write(Client.Frame(8, new byte[0]));
                // Frames are skipped until the close reply (opcode 8), after which the socket must
                // end.
                while (client.ReadFrame().Item1 != 8)
                {
                }
                Assert.True(client.Ended());
            }
        }

        [Fact]
        public void RefusedHandshakesEndTheConnection()
        {
            using (Client version8 = new Client())
            using (Client plainGet = new Client())
            using (Client otherOrigin = new Client())
            using (Client allowedOrigin = new Client())
            {
                // A version-8 request and, next, a request with no Upgrade header get no reply
                // head, just "", and a closed connection.
                Assert.Equal("", version8.Upgrade(Key, "8"));
                Assert.True(version8.Ended());
                Assert.Equal("", plainGet.Upgrade(Key, upgrade: ""));
                Assert.True(plainGet.Ended());
                // The allowed origin is set only for this block and is cleared in finally, even if
                // an assertion fails.
                HandshakeHandler.SetAllowedOrigin("http://allowed.test");
                try
                {
                    Assert.Equal("", otherOrigin.Upgrade(Key, origin: "http://other.test"));
                    Assert.True(otherOrigin.Ended());
                    Assert.StartsWith("HTTP/1.1 101", allowedOrigin.Upgrade(Key, origin: "http://allowed.test"));
                }
                finally
                {
                    HandshakeHandler.SetAllowedOrigin(string.Empty);
                }
            }
            ServerHandshake handshake = new ServerHandshake()
            {
                Server = new ServerDetails() { SubProtocols = new[] { "chat", "json" } },
                RequestProtocols = new[] { "xml", "json", "chat" }
            };
            // "xml" is skipped and "json" is picked even though the server lists "chat" first, so
            // the choice follows the request's order.
            Assert.Contains("\r\nSec-WebSocket-Protocol: json\r\n", handshake.ToString());
            handshake.Server = new ServerDetails();
            // With no server subprotocols, the header is left out.
            Assert.DoesNotContain("Sec-WebSocket-Protocol", handshake.ToString());
        }

        [Fact]
        public void ClientFramesAreReadByTheirLengthAndUnmasked()
        {
            // The three lengths hit the inline, 2-byte and 8-byte length forms.
            foreach (int length in new[] { 5, 300, 70000 })
            {
                byte[] payload = Enumerable.Range(0, length).Select(i => (byte)('a' + i % 26)).ToArray();
                // The buffer exceeds the largest frame of 70000 + 14 head bytes, so zeros trail
                // every frame.
                byte[] buffer = new byte[80000];
                Client.Frame(1, payload).CopyTo(buffer, 0);
                DataFrame frame = new DataFrame();
                frame.Append(buffer, true);
                Assert.Equal(DataFrame.DataState.Complete, frame.State);
                Assert.Equal((ulong)length, frame.Length);
                Assert.Equal(Encoding.UTF8.GetString(payload), frame.ToString());

                // Flattened, the segments must start 0x81 (FIN, text) and carry the length
                // unmasked, so the payload begins after 2, 4 or 10 bytes.
                byte[] serverFrame = frame.AsFrame().SelectMany(segment => segment).ToArray();
                int headLength = length < 126 ? 2 : length < 65536 ? 4 : 10;
                Assert.Equal(0x81, serverFrame[0]);
                Assert.Equal(length < 126 ? length : length < 65536 ? 126 : 127, serverFrame[1]);
                Assert.Equal(payload, serverFrame.Skip(headLength).ToArray());
            }

            byte[] split = Client.Frame(1, Encoding.UTF8.GetBytes("split across reads"));
            DataFrame arriving = new DataFrame();
            // The 18-byte payload's frame has a 6-byte head (2 bytes plus the mask key), so 11
            // bytes hold only 5 payload bytes.
            arriving.Append(split.Take(11).ToArray(), true);
            Assert.Equal(DataFrame.DataState.Receiving, arriving.State);
            arriving.Append(split.Skip(11).ToArray(), true);
            Assert.Equal(DataFrame.DataState.Complete, arriving.State);
            Assert.Equal("split across reads", arriving.ToString());
        }

        [Fact]
        public void FrameOverMaxFrameSizeEndsTheConnection()
        {
            using (Client client = new Client())
            {
                client.Upgrade(Key);
                client.ReadFrame();
                // The head declares 60000 bytes but only 1000 are sent, so the connection must end
                // on the declared length alone.
                byte[] frame = Client.Frame(1, new byte[60000]);
                client.Write(frame.Take(1000).ToArray());
                Assert.True(client.Ended());
            }
        }
    }
}
