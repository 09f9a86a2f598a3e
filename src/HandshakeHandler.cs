/*
 * Runs the steps shared by every handshake and leaves the check to subclasses through
 * ValidateRequest. If the check passes, the protocol and request path are copied from the header
 * into the user context, the header is dropped, the connection is marked set up, and OnConnected
 * is raised. If it fails, the connection is disconnected. The allowed origin and host are static,
 * so every handler instance shares them.
 */
using Automation.ProxyServer;
using Automation.ProxyServer.Handlers;

internal abstract class HandshakeHandler : ConnectionHandler {
    private static string allowedOrigin;
    private static string allowedHost;
    public static string GetAllowedOrigin() {
        return allowedOrigin;
    }
    public static void SetAllowedOrigin(string origin) {
        allowedOrigin = origin;
    }
    public static string GetAllowedHost() {
        return allowedHost;
    }
    public static void SetAllowedHost(string host) {
        allowedHost = host;
    }

    static HandshakeHandler() {
        // Both start empty, and WebSocketHandshakeHandler skips a check whose setting is empty.
        allowedOrigin = string.Empty;
        allowedHost = string.Empty;
    }
    public void ProcessHandshake(SocketConnection connection) {
        if (ValidateRequest(connection)) {
            connection.UserContext.Protocol = connection.Header.Protocol;
            connection.UserContext.RequestPath = connection.Header.RequestPath;
            // The header is cleared only after its values have been copied. IsSetup is set before
            // OnConnected, so DataFrameHandler treats later data as frames.
            connection.Header = null;
            connection.IsSetup = true;

            connection.UserContext.OnConnected();
        }
        else {
            connection.Disconnect();
        }
    }
    protected abstract bool ValidateRequest(SocketConnection connection);
}
