namespace Automation.ProxyServer.Handlers {
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Handles the first request of a connection whose protocol is not known yet.
    /// </summary>
    public class Handler {
        private static Handler instance;
        private ConnectionHandler handshake;

        /// <summary>
        /// Guards the creation of the shared handler instances.
        /// </summary>
        public static Semaphore CreateLock = new Semaphore(1, 1);

        /// <summary>
        /// The one shared instance, created under CreateLock.
        /// </summary>
        public static Handler Instance {
            get {
                if (instance != null) return instance;

                CreateLock.WaitOne();
                if (instance == null) {
                    instance = new Handler();
                }
                CreateLock.Release();
                return instance;
            }
        }
        public ConnectionHandler Handshake {
            get { return handshake; }
            set { handshake = value; }
        }

        /// <summary>
        /// Reads the request into the connection's header. An RFC 6455 upgrade hands the connection
        /// to the frame handler, which takes the same request; anything else disconnects.
        /// </summary>
        public virtual void HandleRequest(SocketConnection connection) {
            connection.Header = new Header(Encoding.UTF8.GetString(connection.dataBuffer, 0, connection.ReceivedByteCount));
            if (connection.Header.Protocol == Protocol.WebSocketRFC6455) {
                connection.Handler = SingletonFrameHandler.GetSharedInstance();
                connection.UserContext.DataFrame = new DataFrame();
                connection.Handler.HandleRequest(connection);
            }
            else {
                connection.Disconnect();
            }
        }
    }
}
