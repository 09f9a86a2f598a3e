/*
 * Wraps the parsed Header of a client's opening request and reads the RFC 6455 handshake fields
 * from it. Origin, Host and Key are looked up on each read, and these lookups ignore case through
 * Header's dictionary. The comma-separated subprotocol list is split only once, in the
 * constructor. IsValid then checks the whole request against the handshake rules.
 */
namespace Automation.ProxyServer.RFC {
    using System;
    using System.Linq;

    /// <summary>
    /// The opening handshake of an RFC 6455 client.
    /// </summary>
    public class ClientHandshake {
        private readonly Header header;

        public ClientHandshake(Header header) {
            this.header = header;
            string protocols = header["Sec-WebSocket-Protocol"];
            if (!string.IsNullOrEmpty(protocols)) {
                // Each entry is trimmed, so "chat, superchat" gives "chat" and "superchat".
                // SubProtocols stays null when the field is missing or empty.
                SubProtocols = protocols.Split(',').Select(p => p.Trim()).ToArray();
            }
        }
        public string Origin {
            get { return header["Origin"]; }
        }
        public string Host {
            get { return header["Host"]; }
        }
        public string Key {
            get { return header["Sec-WebSocket-Key"]; }
        }
        public string[] SubProtocols { get; private set; }

        /// <summary>
        /// A GET with Upgrade: websocket, Connection: Upgrade, Sec-WebSocket-Version 13, a key and a host.
        /// </summary>
        public bool IsValid() {
            // Connection may list several tokens, as in "keep-alive, Upgrade", so any one of them
            // may be Upgrade. The method and the version, by contrast, must match exactly and with
            // case.
            string connection = header["Connection"] ?? string.Empty;
            return header.Method == "GET"
                && header.Protocol == Protocol.WebSocketRFC6455
                && connection.Split(',').Any(t => t.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
                && header["Sec-WebSocket-Version"] == "13"
                && !string.IsNullOrEmpty(Key)
                && !string.IsNullOrEmpty(Host);
        }
    }
}
