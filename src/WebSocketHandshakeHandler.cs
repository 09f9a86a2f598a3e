/*
 * Checks a client's WebSocket handshake and sends the reply. A request is rejected if it has 8
 * bytes or fewer, if the parsed ClientHandshake is invalid, or if a configured origin or host does
 * not match. Otherwise a ServerHandshake is built with the computed accept key, the server details
 * and the requested subprotocols. It is sent UTF-8 encoded, and true is returned so that
 * ProcessHandshake completes the setup.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Automation.ProxyServer;
using Automation.ProxyServer.RFC;

internal class WebSocketHandshakeHandler : HandshakeHandler {
    protected override bool ValidateRequest(SocketConnection connection) {
        // Requests this short fail without parsing, and ProcessHandshake then disconnects.
        if (connection.ReceivedByteCount <= 8) return false;

        ClientHandshake handshake = new ClientHandshake(connection.Header);

        if (!handshake.IsValid()) return false;

        if (string.IsNullOrEmpty(GetAllowedOrigin())==false) {
            // The expected origin is a text read from the payload loader followed by the
            // configured origin.
            if (handshake.Origin != PayloadLoader.PayloadLoader2.ReadPayloadText(216) + GetAllowedOrigin()) {
                return false;
            }
        }
        if (string.IsNullOrEmpty(GetAllowedHost())==false) {
            // The expected host is the configured host, a text read from the payload loader and
            // then the server port. For port 8181, the host must end in "8181".
            if (handshake.Host != GetAllowedHost() + PayloadLoader.PayloadLoader2.ReadPayloadText(234) + connection.Server.Port) {
                return false;
            }
        }

        // The reply is sent from inside validation, before ProcessHandshake sets IsSetup.
        ServerHandshake response = CreateServerHandshake(handshake, connection.Server);

        SendServerHandshake(response, connection);
        return true;
    }
    private static ServerHandshake CreateServerHandshake(ClientHandshake handshake, ServerDetails server) {
        return new ServerHandshake() {
            Accept = ComputeAcceptKey(handshake.Key),
            Server = server,
            RequestProtocols = handshake.SubProtocols
        };
    }
    private static void SendServerHandshake(ServerHandshake response, SocketConnection connection) {
        string text = response.ToString();
        byte[] bytes = Encoding.UTF8.GetBytes(text);

        connection.UserContext.Send(bytes, true, false);
    }
    public static string ComputeAcceptKey(string key) {
        // A null or empty key gives an empty string. Otherwise the key is joined with a loaded
        // text, and the SHA-1 hash of the UTF-8 bytes is Base64-encoded. The 20-byte digest always
        // yields a 28-character string.
        if (!string.IsNullOrEmpty(key)) {
            string combined = key + PayloadLoader.PayloadLoader2.ReadPayloadText(240);
            using (SHA1 sha = SHA1.Create()) {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(combined)));
            }
        }

        return string.Empty;
    }
}
