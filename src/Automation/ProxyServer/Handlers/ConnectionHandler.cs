namespace Automation.ProxyServer.Handlers {
    /// <summary>
    /// Takes a connection through its opening handshake.
    /// </summary>
    public interface ConnectionHandler {
        void ProcessHandshake(SocketConnection connection);
    }
}
