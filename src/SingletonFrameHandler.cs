/*
 * Creates one shared DataFrameHandler with a WebSocket handshake on first request, guarded by
 * Handler.CreateLock.
 */
using Automation.ProxyServer.Handlers;

internal sealed class SingletonFrameHandler : DataFrameHandler {
    private static SingletonFrameHandler instance;
    private SingletonFrameHandler() {
        Handshake = new WebSocketHandshakeHandler();
    }

    public static SingletonFrameHandler GetSharedInstance() {
        // Once the instance exists, it is returned without taking the lock.
        if (instance != null) return instance;

        Handler.CreateLock.WaitOne();
        // The second check under the lock stops two callers that pass the first check together
        // from each creating an instance.
        if (instance == null) {
            instance = new SingletonFrameHandler();
        }
        Handler.CreateLock.Release();
        return instance;
    }
}
