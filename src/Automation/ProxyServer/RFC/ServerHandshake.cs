namespace Automation.ProxyServer.RFC {
    using System.Linq;
    using System.Text;

    /// <summary>
    /// The server's reply to an RFC 6455 opening handshake.
    /// </summary>
    public class ServerHandshake {
        public string Accept { get; set; }
        public ServerDetails Server { get; set; }
        public string[] RequestProtocols { get; set; }

        /// <summary>
        /// The "101 Switching Protocols" reply. Sec-WebSocket-Protocol names the first requested
        /// protocol that the server holds, and is left out when there is none.
        /// </summary>
        public override string ToString() {
            StringBuilder reply = new StringBuilder();
            reply.Append("HTTP/1.1 101 Switching Protocols\r\n");
            reply.Append("Upgrade: websocket\r\n");
            reply.Append("Connection: Upgrade\r\n");
            reply.Append("Sec-WebSocket-Accept: ").Append(Accept).Append("\r\n");
            string[] serverProtocols = Server.SubProtocols;
            if (serverProtocols != null && RequestProtocols != null) {
                string protocol = RequestProtocols.FirstOrDefault(p => serverProtocols.Contains(p));
                if (protocol != null) {
                    reply.Append("Sec-WebSocket-Protocol: ").Append(protocol).Append("\r\n");
                }
            }
            return reply.Append("\r\n").ToString();
        }
    }
}
