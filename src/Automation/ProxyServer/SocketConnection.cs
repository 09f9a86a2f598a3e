/*
 * Carries the state of one client connection to the proxy: its socket, a receive buffer, what kind
 * of client it is, its user context, the pending handshake header, whether setup has finished, a
 * frame-size limit and a pair of send and receive semaphores. The two-argument constructor chains
 * to the parameterless one, so the buffer exists before MaxFrameSize is taken from its length.
 * Handler defaults to the shared Handler.Instance. Reset prepares the connection for the next
 * read.
 */
namespace Automation.ProxyServer {
    using System.Net.Sockets;
    using System.Text;
    using Automation.ProxyServer.Handlers;
    using System.Threading;
    public class SocketConnection {
        public Socket clientSocket;

        public byte[] dataBuffer;
        public StringBuilder receivedTextSB;
        public ConnectionTypes ClientType;
        public Technologies Technology;
        public CommunicationProtocols CommunicationProtocol;
        public string ClientID;
        public string MappingValue;
        public string ServiceID;
        public string MapperFilePath;
        private UserContext userContext;
        private bool connected;
        private Handler handler;
        public SocketConnection() {
            receivedTextSB = new StringBuilder();
            handler = Handler.Instance;
            // The receive buffer is 50000 bytes. The accepting constructor sets MaxFrameSize from
            // this length, so resizing the buffer also moves the frame limit that DataFrameHandler
            // enforces.
            dataBuffer = new byte[50000];
        }
        /// <summary>
        /// A connection accepted by the proxy: its own user context and send and receive locks, and
        /// frames up to the size of its receive buffer.
        /// </summary>
        public SocketConnection(ServerDetails server, Socket socket) : this() {
            this.server = server;
            clientSocket = socket;
            // The user context keeps a reference back to this connection, so both objects can
            // reach each other.
            userContext = new UserContext() { Connection = this };
            // Semaphore(1, 1) starts free and admits one holder at a time, giving a separate
            // single-entry gate for sending and for receiving.
            sendReady = new Semaphore(1, 1);
            receiveReady = new Semaphore(1, 1);
            maxFrameSize = (ulong)dataBuffer.Length;
        }
        public UserContext UserContext {
            get { return userContext; }
        }
        public bool Connected {
            get {
                return connected;
            }
            set { connected = value; }
        }
        public enum ConnectionTypes {
            Consumer,
            Service
        }
        public enum Technologies {
            None,
            SilverLight,
            Flash,
            HTML
        }
        public Handler Handler {
            get { return handler; }
            set { handler = value; }
        }
        /// <summary>
        /// Clears the Connected flag and shuts the socket down. The socket is not closed here, as
        /// the proxy still polls it.
        /// </summary>
        public void Disconnect() {
            Connected = false;
            clientSocket.Shutdown(SocketShutdown.Both);
        }
        private Header header;
        private bool isSetup;
        private ulong maxFrameSize;
        public Header Header {
            get { return header; }
            set { header = value; }
        }
        public bool IsSetup {
            get { return isSetup; }
            set { isSetup = value; }
        }
        public ulong MaxFrameSize {
            get { return maxFrameSize; }
            set { maxFrameSize = value; }
        }
        private Semaphore sendReady;
        private Semaphore receiveReady;
        public Semaphore SendReady {
            get { return sendReady; }
            set { sendReady = value; }
        }
        public Semaphore ReceiveReady {
            get { return receiveReady; }
            set { receiveReady = value; }
        }
        public void Reset() {
            // Only a data frame in the Complete state is reset, so a frame still being received
            // keeps what it has gathered. ReceivedByteCount is zeroed in either case.
            if (UserContext.DataFrame != null) {
                if (UserContext.DataFrame.State == DataFrame.DataState.Complete) {
                    UserContext.DataFrame.Reset();
                }
            }
            ReceivedByteCount = 0;
        }
        private int receivedByteCount;
        private ServerDetails server;
        public int ReceivedByteCount {
            get { return receivedByteCount; }
            set { receivedByteCount = value; }
        }
        public ServerDetails Server {
            get { return server; }
            set { server = value; }
        }
        public enum CommunicationProtocols {
            Socket,
            WebSocket
        }
    }
}
