/*
 * Runs a TCP relay that listens on port 4530, keeps a list of connected clients, answers a small
 * text command protocol and forwards other text between consumer connections and the service
 * connection each one is bound to. Start blocks in an accept loop; each accepted socket is added
 * to Connections, given a GUID ClientID and read asynchronously. OnDataReceived gathers bytes
 * until the socket has nothing more waiting, then hands the whole message to SendBackMessage,
 * which picks a command handler by prefix or forwards the text. Connections is guarded both by
 * lock(this) and by the static connectionListLock with its flag (LockUnLockConnection), while
 * syncObject makes received messages from all connections get processed one at a time. Start must
 * run on a thread of its own, because it only returns after Stop closes the listening socket.
 */
using System.Diagnostics;
namespace Automation.ProxyServer
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Net.NetworkInformation;
    using System.Collections.Generic;
    using System.Management;

    using Common;
    using Automation.ProxyServer.Properties;
    
    /// <summary>
    /// Proxy Server Class.
    /// </summary>
    public class ProxyServer
    {
        
        //--------------------------- Events ------------------------------
        public  delegate void OnEventDelegateHandler(UserContext context);
        /// <summary>
        /// Event for receiving data from the client connections.
        /// </summary>
        public event OnDataReciveHandler OnDataReceive;
        /// <summary>
        /// Receives the complete text message, after the pieces from several reads have been joined
        /// and before it is dispatched.
        /// </summary>
        public delegate void OnDataReciveHandler(String reciveData);
        
        /// <summary>
        /// Event for displaying Proxy Server messages.
        /// </summary>
        public event OnMessageEventHandler OnMessageEvent;
        /// <summary>
        /// Receives status text, mostly from Resources, as the server starts, accepts and receives.
        /// </summary>
        public delegate void OnMessageEventHandler(string message);

        /// <summary>
        /// Event called when a model starts bonding to a service of the specified type
        /// </summary>
        public event OnServiceBoundHandler OnServiceBound;

        /// <summary>
        /// Delegate OnServiceBoundHandler
        /// </summary>
        /// <param name="clientID">The client ID.</param>
        /// <param name="serviceID">The service ID.</param>
        public delegate void OnServiceBoundHandler(string clientID, string serviceID);

        /// <summary>
        /// Event called when a socket connection is dropped
        /// </summary>
        public event OnLostConnectionHandler OnLostConnection;
        /// <summary>
        /// Gets the ClientID and ServiceID of a connection that CheckClientConnections found
        /// closed, just before its socket is shut down.
        /// </summary>
        public delegate void OnLostConnectionHandler(string clientID, string serviceID);

        /// <summary>
        ///  Const Holding the Configuration string
        /// </summary>
        private const string CONFIGURATION = "Configuration:";

        /// <summary>
        ///  Const Holding the Mapper File Path string
        /// </summary>
        private const string REQUEST_MAPPERFILE = "REQUEST_MAPPERFILE:";
       
        /// <summary>
        ///  Const Holding the Mapper File Path string
        /// </summary>
        private const string SEND_MAPPERFILE = "SEND_MAPPERFILE:";

        /// <summary>
        ///  Const Holding the Query Service string
        /// </summary>
        private const string QUERY_SERVICE = "QUERY_SERVICE:";

        /// <summary>
        /// Const Holding the Request Windows Driver Handle string
        /// </summary>
        private const string REQ_WIN_DRV_HANDLE = "REQFORWINHANDLE:";

         
        /// <summary>
        /// Const Holding the Check Flash string
        /// </summary>
        private const string CHECK_FLASH = "ISFLASH:";

       /// <summary>
        /// Const Holding the GET string.
        /// </summary>
        private const string GET = "GET";

        /// <summary>
        /// Const Holding the CloseMozilla string.
        /// </summary>
        private const string EXIT_MOZILLA_SERVICE = "CLOSEMOZILLASOCKET:";

        /// <summary>
        ///  Const Holding the Request Client ID string
        /// </summary>
        private const string REQUEST_CLIENT_ID = "REQCLIENTID:";

        /// <summary>
        ///  Const Holding the ClientID string
        /// </summary>
        private const string CLIENT_ID = "ClientID:";

        /// <summary>
        /// The mozilla service reqeust
        /// </summary>
        private const string MOZILLA_SERVICE_REQEUST = "FIREFOX_SERVICE:";

        //------------------------------- Private Variables ----------------------------------
        /// <summary>
        /// AsyncCallback delegate that would have the callstate on EndReceive
        /// </summary>
        private AsyncCallback pfnDataReceived;

        /// <summary>
        /// To hold the ServerSocket instance.
        /// </summary>
        private Socket serverSocket;

        /// <summary>
        /// To hold the service monitor.
        /// </summary>
        private ServiceMonitor cvistaService;

        /// <summary>
        /// Manual reset event. 
        /// </summary>
        private ManualResetEvent allDone;

        /// <summary>
        /// List of SocketConnections. Holds the currently connected clients connections.(Clients working via the PRoxy Server. )
        /// </summary>
        internal List<SocketConnection> Connections;

        /// <summary>
        /// Held for the whole of OnDataReceived, so that only one received chunk from any
        /// connection is decoded and dispatched at a time.
        /// </summary>
        private object syncObject = new object();

        /// <summary>
        /// To hold Server details.
        /// </summary>
        private ServerDetails serverDetails;

        /// <summary>
        /// Indicates whether the connection list is currently locked.
        /// </summary>
        private static bool isConnectionListLocked;

        /// <summary>
        /// Held by the thread that has locked the connection list.
        /// </summary>
        private static readonly object connectionListLock = new object();
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyServer"/> class.
        /// </summary>
        public ProxyServer()
        {
            // Starts unsignalled; Start resets it before each BeginAccept and waits on it, and
            // OnClientConnect sets it so that the loop can post the next accept.
            allDone = new ManualResetEvent(false);
            Connections = new List<SocketConnection>();
            serverDetails = new ServerDetails();
            // The TCP port that Start binds on every local IPv4 address.
            serverDetails.Port = 4530;
        }
        #endregion

        #region public operations
        /// <summary>
        /// Starting the ServerProxy.
        /// </summary>
        public void Start()
        {
            // Reports progress through OnMessageEvent only; if Bind or Listen fails, the error is
            // reported and the method carries on.
            SendMessageEvent(Resources.Starting_ProxyServer);
            
            //Create the ServerSocket instance.
            this.serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //Creating Port Binding
            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, this.serverDetails.Port);

            // When binding fails, for example because the port is in use, the socket is left
            // unbound, so the first BeginAccept below throws and Start returns.
            try
            {
                //Binding the ServerSocket to the IP address
                this.serverSocket.Bind(ipEndPoint);
        
                //Listening to the client connections.
                this.serverSocket.Listen(4);
                SendMessageEvent(Resources.ProxyServer_Successfully_Started);
            }
            catch (Exception ex)
            {
                SendMessageEvent(Resources.ProxyServerErrorMessage + ex.Message);
            }
            // Creates the ServiceMonitor only once per instance and sends its ClientVistaRequest
            // notifications on to OnServiceBound through OnClientVistaWindowsService.
            if (this.cvistaService == null)
            {
                this.cvistaService = new ServiceMonitor(this);
                this.cvistaService.ClientVistaRequest += new ServiceMonitor.ServiceMonitorEventHandler(OnClientVistaWindowsService);
                this.cvistaService.InitSockets();
            }
            // Posts one accept at a time and blocks until OnClientConnect signals allDone. The
            // loop ends only when BeginAccept throws, which happens once Stop has closed the
            // socket.
            while (true)
            {
                //Change the state to close.
                this.allDone.Reset();
                //Begin to accept client connections.
                try
                {
                    // Catches every exception, so a closed or unbound listening socket simply ends
                    // Start without any message.
                    this.serverSocket.BeginAccept(new AsyncCallback(this.OnClientConnect), null);
                }
                catch
                {
                    return;
                }
                SendMessageEvent(Resources.Waiting_For_Client_Connections);
                
                //Stop the thread until an incoming connections are received.
                this.allDone.WaitOne();
            }
        }

        /// <summary>
        /// Stop the instance of the ProxyServer.
        /// </summary>
        public void Stop()
        {
            // Closing the listening socket completes the pending accept. OnClientConnect then sets
            // allDone, and EndAccept throws ObjectDisposedException, which it logs. Start's next
            // BeginAccept fails, so Start returns.
            try
            {
                #region close all Sockets
                if (this.serverSocket != null)
                {
                    this.serverSocket.Close();
                    // The ServiceMonitor socket is closed only when the listening socket exists.
                    // Connections that were already accepted are not closed here.
                    this.cvistaService.CloseClientVistaSocket();
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        private void OnClientVistaWindowsService(string clientID, string serviceID)
        {
            // Raises OnServiceBound directly with the IDs reported by the ServiceMonitor.
            OnServiceBound(clientID, serviceID);
        }
        #region Private Methods

        /// <summary>
        /// Raise the event and notify the UI.
        /// </summary>
        /// <param name="message">The Message to be delivered.</param>
        private void SendMessageEvent(string message)
        {
            // Does nothing when no handler is subscribed.
            if (this.OnMessageEvent != null) this.OnMessageEvent(message);
        }

        /// <summary>
        /// Event handler for the client connection requests.
        /// </summary>
        /// <param name="result"></param>
        private void OnClientConnect(IAsyncResult result)
        {
            // An ObjectDisposedException, which comes after Stop, is logged to the debugger, and
            // socket errors go to the console; neither is rethrown into the thread-pool callback.
            try
            {
                //change the state to open now.
                SendMessageEvent(Resources.Recieved_An_Inbound_Connection_Request);

                // Set before EndAccept, so Start can post the next accept while this connection is
                // still being set up, including when EndAccept then fails.
                this.allDone.Set();

                //Create a socket connection instance and accept the calling.
                SocketConnection socketConnection = new SocketConnection(this.serverDetails, this.serverSocket.EndAccept(result));
                
                // lock(this) keeps out other threads that lock this instance. The flag loop below
                // then waits for handlers that took the static connection-list lock, and
                // LockUnLockConnection blocks on that lock itself.
                lock (this)
                {
                    while (IsConnectionListLocked())
                        Thread.Sleep(100);
                    try
                    {
                        // Dropped connections are removed before the new one is added, so each
                        // accept also prunes the list.
                        LockUnLockConnection(true);

                        //Check For existing connection status
                        CheckClientConnections();

                        Connections.Add(socketConnection);
                    }
                    finally
                    {
                        // Always releases the static lock, even when CheckClientConnections or Add
                        // throws.
                        LockUnLockConnection(false);
                    }
                }

                // creating a unique GUID for the client.
                socketConnection.ClientID = Guid.NewGuid().ToString();

                //Allow the connections to receive the buffer. And return the callback.
                ReceiveCallback(socketConnection);
            }
            catch (ObjectDisposedException)
            {
                Debugger.Log(0, "1", "\n OnClientConnection: Socket has been closed\n");
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.Message);
            }
        }

       // This is called to send data to a connection in the current ProxyServer context
        public void SendData(SocketConnection MySocketConnection, string Data)
        {
            // Text is always sent as UTF-8. Plain socket clients receive the raw bytes with no
            // length prefix or terminator, and if the socket is no longer Connected the data is
            // dropped without an error.
            Byte[] sendBuffer = Encoding.UTF8.GetBytes(Data);
            if (MySocketConnection.CommunicationProtocol == SocketConnection.CommunicationProtocols.Socket)
            {
                if (MySocketConnection.clientSocket.Connected)
                    MySocketConnection.clientSocket.Send(sendBuffer);
            }
            else
            {
                // Connections switched to WebSocket by InitiateWebService are written through
                // their UserContext instead of the raw socket.
                MySocketConnection.UserContext.Send(Data, false, false);
            }
        }

        /// <summary>
        /// Check for the existing client connection whether its closed and if so then remove it from the list.
        /// </summary>
        private void CheckClientConnections()
        {
            // Rebuilds the list instead of removing items in place, so the indexes stay valid
            // while dropped entries are handled.
            List<SocketConnection> openConnections;
            lock (this)
            {
                openConnections = new List<SocketConnection>();
                for (int i = 0; i < Connections.Count; i++)
                {
                    // Poll with SelectRead returns true when data is waiting or the peer has
                    // closed or reset the connection, and both cases count as dropped here. A
                    // connection that has unread incoming data at that moment is therefore closed
                    // too.
                    if (!Connections[i].clientSocket.Poll(1, SelectMode.SelectRead))
                    {
                        openConnections.Add(Connections[i]);
                    }
                    else
                    {
                        //Raise the events, if any subscribers.
                        try
                        {
                            // Any exception from a handler, Shutdown or Close is swallowed, so one
                            // failing socket does not stop the sweep of the rest of the list.
                            if (this.OnLostConnection != null)
                                this.OnLostConnection(Connections[i].ClientID, Connections[i].ServiceID);
                            Connections[i].clientSocket.Shutdown(SocketShutdown.Both);
                            Connections[i].clientSocket.Close();
                            Connections[i] = null;
                        }
                        catch { }
                    }
                }
                // Replaces the field with a new list object, so only the connections kept above
                // remain reachable through Connections.
                Connections = openConnections;
                // Forces a full garbage collection on every accept.
                GC.Collect();
            }
        }

        /// <summary>
        /// Data Recieceive Callback. Reset the states.
        /// </summary>
        /// <param name="packetData">Message Received State</param>
        private void ReceiveCallback(SocketConnection packetData)
        {
       
            try
            {
                // One AsyncCallback is created lazily and shared by every connection. The
                // connection itself travels as the async state.
                if (this.pfnDataReceived == null)
                {
                    this.pfnDataReceived = new AsyncCallback(this.OnDataReceived);
                }
                // A SocketException from BeginReceive is only logged, and the connection then
                // stays in the list without any read pending.
                packetData.clientSocket.BeginReceive(packetData.dataBuffer, 0, packetData.dataBuffer.Length, SocketFlags.None, this.pfnDataReceived, packetData);
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.Message);
            }
        }

        /// <summary>
        /// receive callback method for the asynchrnonous call.
        /// </summary>
        /// <param name="result"></param>
        private void OnDataReceived(IAsyncResult result)
        {
            // Monitor is used instead of lock, but with the same effect: Exit in finally always
            // releases syncObject, even when an exception is thrown.
            Monitor.Enter(syncObject);
            try
            {
                string receivedMessage = string.Empty;
                SocketConnection packetData = (SocketConnection)result.AsyncState;
                // A result of zero bytes means the peer closed. In that case no new read is
                // posted, and the dead connection stays in the list until CheckClientConnections
                // removes it.
                int bytesRead = packetData.clientSocket.EndReceive(result);

                if (bytesRead > 0)
                {
                    if (packetData.CommunicationProtocol == SocketConnection.CommunicationProtocols.Socket)
                        receivedMessage = Encoding.UTF8.GetString(packetData.dataBuffer, 0, bytesRead);
                    else
                    {
                        // In WebSocket mode the buffered bytes are decoded by the Handler, and the
                        // text of the decoded frame is used as the message.
                        packetData.Reset();
                        packetData.ReceivedByteCount = bytesRead;
                        packetData.Handler.HandleRequest(packetData);
                        receivedMessage = packetData.UserContext.DataFrame.ToString();
                    }
                    // Chunks build up per connection until the socket reports no more waiting
                    // bytes. For example, "QUERY_SER" followed by "VICE:" arriving together is
                    // dispatched once as "QUERY_SERVICE:".
                    packetData.receivedTextSB.Append(receivedMessage);

                    // The next read is posted before this message is handled. Its callback still
                    // waits on syncObject, so it cannot run in parallel with the dispatch below.
                    packetData.clientSocket.BeginReceive(packetData.dataBuffer, 0, packetData.dataBuffer.Length, SocketFlags.None,
                        this.pfnDataReceived, packetData);

                    // Available is zero whenever the peer has paused, so message boundaries depend
                    // on timing, not on any delimiter.
                    if (packetData.clientSocket.Available == 0)
                    {
                        string sReceivedMessage = packetData.receivedTextSB.ToString();
                        packetData.receivedTextSB = new StringBuilder();
                        SendMessageEvent(string.Format(Resources.DataRecieved, packetData.ClientID, sReceivedMessage));
                        if (this.OnDataReceive != null) this.OnDataReceive(sReceivedMessage);
                        // The byte count of the last chunk is passed along; InitiateWebService
                        // uses it to let the handler process the bytes still held in dataBuffer.
                        SendBackMessage(packetData, sReceivedMessage, bytesRead);
                    }
                }
            }
            catch (SocketException se)
            {
                // Socket errors are logged except for error code 64. Other exceptions are logged
                // unless their type is ObjectDisposedException, which is matched by its full name
                // and is expected after a socket is closed.
                if (se.ErrorCode != 64)
                {
                    Console.WriteLine(string.Format(Resources.OnDataReceivedErrorMessage, se.ErrorCode, se.ToString()));
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType().FullName != "System.ObjectDisposedException")
                {
                    Console.WriteLine(string.Format(Resources.OnDataReceivedException, ex.ToString()));
                }
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }

        /// <summary>
        /// Send Back Method. sent back the same recieve message to the sent back the same message
        /// </summary>
        /// <param name="packetData">Packet Data</param>
        private void SendBackMessage(SocketConnection packetData, string message, int byteCount)
        {
            // Checks are made in this order and the first match wins. Prefixes are case-sensitive,
            // except that the Mozilla close prefix is compared after upper-casing and ECHO must
            // match the whole message in any case. Text that matches no command is forwarded
            // according to the sender's ClientType.
            if(message.StartsWith(REQUEST_CLIENT_ID))
            {
                //Register Client
                RegisterClient(packetData, message);
            }
            else if (message.StartsWith(REQUEST_MAPPERFILE) || message.StartsWith(SEND_MAPPERFILE))
            {
                //Send mapper file
                SendFileContent(packetData, message);
            }
            else if (message.StartsWith(QUERY_SERVICE))
            {
                //Availability of the bound service.
                QueryService(packetData);
            }
            else if (message.StartsWith(REQ_WIN_DRV_HANDLE))
            {
                //Window handle for Window Application.
                GetWindowHandle(packetData, message);
            }
            else if (message.StartsWith(CHECK_FLASH))
            {
                //Identifies whether Closing showing as modal window.
                CheckIfFlashRequest(packetData, message);
            }
            else if(message.StartsWith(GET))
            {
                // Any message that starts with GET switches this connection to WebSocket mode for
                // all later sends and receives.
                InitiateWebService(packetData, byteCount);
            }
            else if (message.ToUpper().StartsWith(EXIT_MOZILLA_SERVICE))
            {
                // Only the prefix comparison ignores case; the rest of the message is used exactly
                // as it arrived.
                ForceCloseMozilla(packetData, message);
            }
            else if (message.StartsWith(MOZILLA_SERVICE_REQEUST))
            {
                BrowserClose(packetData);
            }
            else if (message.ToUpper().Equals("ECHO"))
            {
                // Replies with "ECHO:" followed by the connection's GUID, for example
                // "ECHO:3f2a…".
                SendData(packetData, "ECHO:" + packetData.ClientID) ;
            }
            else 
            {
                //Raise the events, if any subscribers.
                if (packetData.ClientType == SocketConnection.ConnectionTypes.Consumer)
                {
                    // Consumer text goes to the service whose ClientID equals the consumer's
                    // ServiceID. Text from any other client type goes to the consumer whose
                    // ServiceID equals the sender's ClientID.
                    ForwardSendBack(packetData, message);
                }
                else
                {
                    ForwardRecieve(packetData, message);
                }
            }
        }

        //Window handle of the requested window is being sent to the Client.
        private void GetWindowHandle(SocketConnection packetData, string message)
        {
            // A request naming ClassName: or WindowTitle: is resolved by searching for the window.
            // Anything else is first parsed as a handle, and a parsed value of "0" falls back to
            // the same search. The reply is the prefix plus the handle, or just the prefix when
            // none was found.
            string windowInfo = message.Substring(REQ_WIN_DRV_HANDLE.Length);
            string windowHandle = string.Empty;
            if (windowInfo.Contains("ClassName:") || windowInfo.Contains("WindowTitle:"))
            {
                windowHandle = StringTransformer.FindWindowHandle(windowInfo);
            }
            else
            {
                windowHandle = StringTransformer.ParseWindowHandle(windowInfo).ToString();
                windowHandle = windowHandle == "0" ? "" : windowHandle;
                if (string.IsNullOrEmpty(windowHandle))
                    windowHandle = StringTransformer.FindWindowHandle(windowInfo);
            }
            SendData(packetData, REQ_WIN_DRV_HANDLE + windowHandle);
        }
       
        /// <summary>
        /// Takes the static lock directly without polling the flag, relying on Monitor.Enter to
        /// block. Every failure, including a message shorter than expected, is turned into a False
        /// reply.
        /// </summary>
        private void ForceCloseMozilla(SocketConnection packetData, string message)
        {
            SocketConnection service;
            try
            {
                LockUnLockConnection(true);
                // Example: "CLOSEMOZILLASOCKET:abc" matches an HTML service whose MappingValue
                // contains "controlClassNameabc". Only the first match in list order is used.
                service = this.Connections.Find(
                  p => p.Technology == SocketConnection.Technologies.HTML
                   && p.ClientType == SocketConnection.ConnectionTypes.Service
                    && p.MappingValue.Contains("controlClassName" + message.Substring(EXIT_MOZILLA_SERVICE.Length)));

                // The socket is only shut down, not closed or removed; removal happens later in
                // CheckClientConnections. True is sent even when no matching service was found.
                if (service != null && !service.clientSocket.Poll(1, SelectMode.SelectRead))
                {
                    service.clientSocket.Shutdown(SocketShutdown.Both);
                }
                SendData(packetData, EXIT_MOZILLA_SERVICE + true.ToString());
                Thread.Sleep(100);
            }
            catch
            {
                SendData(packetData, EXIT_MOZILLA_SERVICE + false.ToString());
            }
            finally
            {
                LockUnLockConnection(false);
            }
        }

        /// <summary>
        /// Expects "REQCLIENTID:type;technology;mapping", for example
        /// "REQCLIENTID:Service;Flash;abc", which gives ClientType Service, Technology Flash and
        /// MappingValue "abc". An unknown enum name or fewer than three parts throws, nothing is
        /// sent back, and OnDataReceived logs the exception; the finally block still releases the
        /// lock.
        /// </summary>
        private void RegisterClient(SocketConnection packetData, string message)
        {
            while (IsConnectionListLocked())
                Thread.Sleep(100);

            try
            {
                LockUnLockConnection(true);
                string clientIDRequest = message.Substring(REQUEST_CLIENT_ID.Length);
                string[] arClientInfo = clientIDRequest.Split(';');

                packetData.ClientType = (SocketConnection.ConnectionTypes)Enum.Parse(typeof(SocketConnection.ConnectionTypes), arClientInfo[0]);
                packetData.Technology = (SocketConnection.Technologies)Enum.Parse(typeof(SocketConnection.Technologies), arClientInfo[1]);
               
                packetData.MappingValue = arClientInfo[2];
            }
            finally
            {
                LockUnLockConnection(false);
            }
        }

        //Availability of the bound service is being sent to the Client.
        private void QueryService(SocketConnection packetData)
        {
            // Replies "QUERY_SERVICE:1" when the bound service is registered and still open, and
            // "QUERY_SERVICE:0" otherwise. A missing or closed service also clears the consumer's
            // ServiceID, so later forwards report no service.
            int serviceAvailable = 0;
            if (!string.IsNullOrEmpty(packetData.ServiceID))
            {
                if (packetData.ServiceID.Length > 0)
                {
                    // Reads Connections without taking either lock.
                    SocketConnection service = this.Connections.Find(
                     p => p.ClientType == SocketConnection.ConnectionTypes.Service
                      && !string.IsNullOrEmpty(p.ClientID)
                       && p.ClientID.Equals(packetData.ServiceID));
                    if ((service == null) || service.clientSocket.Poll(1, SelectMode.SelectRead))
                    {
                        serviceAvailable = 0;
                        packetData.ServiceID = string.Empty;
                    }
                    else
                    {
                        serviceAvailable = 1;
                    }
                }
            }
            SendData(packetData, QUERY_SERVICE + serviceAvailable.ToString());
        }

        /// <summary>
        /// Answers True only when exactly one registered Flash service has a MappingValue equal to
        /// the text after "ISFLASH:" and that connection still polls as open. Zero or several
        /// matches give False.
        /// </summary>
        private void CheckIfFlashRequest(SocketConnection packetData, string message)
        {
            bool bIsFlashRequest = false;
            SocketConnection flashService;
            while (IsConnectionListLocked())
                Thread.Sleep(100);

            try
            {
                LockUnLockConnection(true);
                Thread.Sleep(100);
                if (this.Connections.Where(connI => (connI.MappingValue == message.Substring(CHECK_FLASH.Length)) && 
                        (connI.Technology == SocketConnection.Technologies.Flash) &&
                        (connI.ClientType == SocketConnection.ConnectionTypes.Service)).Count() == 1)
                {
                    // This second search matches on MappingValue alone and takes the first such
                    // connection in list order.
                    flashService = this.Connections.Find(conn => (conn.MappingValue == message.Substring(CHECK_FLASH.Length)));
                    if (flashService != null && !flashService.clientSocket.Poll(1, SelectMode.SelectRead))
                    {
                        bIsFlashRequest = true;
                    }
                }
                SendData(packetData, CHECK_FLASH + bIsFlashRequest.ToString());
            }
            finally
            {
                LockUnLockConnection(false);
            }
        }

        /// <summary>
        /// Stores the GET request's byte count so that the Handler processes the bytes already in
        /// dataBuffer, then runs OnConnect and the handler. Only after that is the
        /// "ClientID:&lt;guid&gt;" reply sent, and by then it goes through UserContext.Send.
        /// </summary>
        private void InitiateWebService(SocketConnection packetData, int byteCount)
        {            
            packetData.ReceivedByteCount = byteCount;
            packetData.CommunicationProtocol = SocketConnection.CommunicationProtocols.WebSocket;
            packetData.UserContext.ClientAddress = packetData.clientSocket.RemoteEndPoint;
            packetData.UserContext.OnConnect();
            packetData.Handler.HandleRequest(packetData);

            SendData(packetData, CLIENT_ID + packetData.ClientID);
        }

        private void ForwardSendBack(SocketConnection packetData, string message)
        {
            // A consumer without a ClientID is told it is not registered. One without a ServiceID,
            // or whose service is missing or polls as closed, gets the no-service error, and the
            // message is not delivered.
            if (!string.IsNullOrEmpty(packetData.ClientID))
            {
                if (!string.IsNullOrEmpty(packetData.ServiceID))
                {
                    // Reads Connections without taking either lock.
                    SocketConnection serviceConnection = this.Connections.Find(
                            p => p.ClientType == SocketConnection.ConnectionTypes.Service
                             && !string.IsNullOrEmpty(p.ClientID)
                              && p.ClientID.Equals(packetData.ServiceID));
                    if (serviceConnection != null && serviceConnection.clientSocket.Poll(1, SelectMode.SelectRead))
                        serviceConnection = null;
                    if (serviceConnection != null)
                    {
                        SendData(serviceConnection, message);
                    }
                    else
                    {
                        SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NO_SERVICE_FOUND);
                    }
                }
                else
                {
                    SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NO_SERVICE_FOUND);
                }
            }
            else
            {
                SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NOT_REGISTERED_CONSUMER);
            }
        }

        private void ForwardRecieve(SocketConnection packetData, string message)
        {
            SocketConnection consumerConnection;
            if (!string.IsNullOrEmpty(packetData.ClientID))
            {
                // The first consumer bound to this service receives the text. If none is found, or
                // the one found polls as closed, the service gets the no-consumer error.
                consumerConnection = this.Connections.Find(
                   p => p.ClientType == SocketConnection.ConnectionTypes.Consumer
                    && !string.IsNullOrEmpty(p.ServiceID)
                     && p.ServiceID.Equals(packetData.ClientID));
                if (consumerConnection != null && consumerConnection.clientSocket.Poll(1, SelectMode.SelectRead))
                    consumerConnection = null;
                if (consumerConnection != null)
                {
                    SendData(consumerConnection, message);
                }
                else
                {
                    SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NO_CONSUMER_FOUND);
                }
            }
            else
            {
                SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NOT_REGISTERED_SERVICE);
            }
        }

        /// <summary>
        /// Handles both mapper commands for a consumer bound to a service. SEND_MAPPERFILE replies
        /// with the service's stored MapperFilePath, or an empty path. REQUEST_MAPPERFILE stores a
        /// new path on the service and sends the generated configuration to the service connection,
        /// not to the requester.
        /// </summary>
        private void SendFileContent(SocketConnection packetData, string message)
        {
            SocketConnection service;
            if (!string.IsNullOrEmpty(packetData.ServiceID) && packetData.ServiceID.Length > 0)
            {
                while (IsConnectionListLocked())
                    Thread.Sleep(100);

                try
                {
                    LockUnLockConnection(true);
                    Thread.Sleep(100);

                    service = this.Connections.Find(
                        p => p.ClientType == SocketConnection.ConnectionTypes.Service
                         && !string.IsNullOrEmpty(p.ClientID)
                          && p.ClientID.Equals(packetData.ServiceID));
                    if (message.StartsWith(SEND_MAPPERFILE))
                    {
                        if (service != null)
                        {
                            //Send back the mapper file path of the service
                            SendData(packetData, SEND_MAPPERFILE + (string.IsNullOrEmpty(service.MapperFilePath) ? string.Empty : service.MapperFilePath));
                            // The return inside try still runs the finally block, which releases
                            // the lock.
                            return;
                        }
                        SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NO_SERVICE_FOUND);
                    }
                    else
                    {
                        if (service != null)
                        {
                            // An empty path after the prefix falls back to the application folder
                            // when ServiceMappers.xml exists there, and otherwise to "". With "",
                            // the file lookup becomes the relative path "\ServiceMappers.xml".
                            service.MapperFilePath = message.Substring(REQUEST_MAPPERFILE.Length);
                            if (string.IsNullOrEmpty(service.MapperFilePath))
                            {
                                if (File.Exists(Common.Routines.GetApplicationPath() + "\\ServiceMappers.xml"))
                                    service.MapperFilePath = Common.Routines.GetApplicationPath();
                                else
                                    service.MapperFilePath = "";
                            }
                            // The SERVICE element is chosen by the requesting consumer's
                            // Technology, not by the service's own Technology.
                            string lsSendbackFileContent = GetServiceFileContent(
                                packetData.Technology.ToString(), service.MapperFilePath);

                            //Send bakc the Service (XMLMapper) data
                            SendData(service, lsSendbackFileContent);
                        }
                    }
                }
                finally
                {
                    LockUnLockConnection(false);
                }
            }
            else
            {
                // Without a bound service, a REQUEST_MAPPERFILE gets no reply at all.
                if (message.StartsWith(SEND_MAPPERFILE))
                    SendData(packetData, Automation.ProxyServer.Properties.Resources.ERROR_NO_SERVICE_FOUND);
            }
        }

        /// <summary>
        /// Builds "&lt;CONFIGURATION&gt;" plus the OuterXml of the first SERVICE element whose type
        /// attribute equals serviceType, plus "&lt;/CONFIGURATION&gt;". A missing file gives
        /// "&lt;CONFIGURATION&gt;&lt;/CONFIGURATION&gt;". A load failure, or no match, which leaves
        /// mapperElements[0] null, ends in the catch and returns an empty string.
        /// </summary>
        private string GetServiceFileContent(string serviceType, string mapperPath)
        {
            try
            {
                string lsxmlServices = "<CONFIGURATION>";
                if (File.Exists(mapperPath + "\\ServiceMappers.xml"))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(mapperPath + "\\ServiceMappers.xml");
                    // The XPath is relative to the document node, so it only matches when SERVICE
                    // is the root element. serviceType is inserted into the query unescaped.
                    XmlNodeList mapperElements = document.SelectNodes("SERVICE[@type='" + serviceType + "']");
                    lsxmlServices += mapperElements[0].OuterXml;
                }
                return (lsxmlServices + "</CONFIGURATION>");
            }
            catch (System.Exception)
            { }
            return string.Empty;
        }

        private void BrowserClose(SocketConnection packetData)
        {
            try
            {
                LockUnLockConnection(true);
                Thread.Sleep(100);
                // Selects HTML service connections whose MappingValue contains "controlClassName".
                List<SocketConnection> conns = this.Connections.FindAll(i => i.Technology == SocketConnection.Technologies.HTML && i.ClientType == SocketConnection.ConnectionTypes.Service && i.MappingValue.Contains("controlClassName"));
                string lsFirefoxSocketKillMessage = "FIREFOXSOCKETKILLSTATUS";
                for (int i = 0; i < conns.Count; i++)
                {
                    if (conns[i] != null)
                    {
                        if (!conns[i].clientSocket.Poll(1, SelectMode.SelectRead))
                        {
                            // Takes MappingValue from the 18th character onward of the first match
                            // that still polls as open, and appends it to the status marker. When
                            // no match is open, the bare "FIREFOXSOCKETKILLSTATUS" is sent.
                            lsFirefoxSocketKillMessage += conns[i].MappingValue.Substring(17);
                            break;
                        }
                    }
                }
                SendData(packetData, lsFirefoxSocketKillMessage);
            }
            finally
            {
                LockUnLockConnection(false);
            }
        }

        /// <summary>
        /// Enter and Exit must be called in pairs on the same thread, which the callers do with
        /// try/finally. The lock and its flag are static, so every ProxyServer instance in the
        /// process shares them.
        /// </summary>
        public void LockUnLockConnection(bool locked)
        {
            if (locked)
                Monitor.Enter(connectionListLock);
            isConnectionListLocked = locked; 
            if (!locked)
                Monitor.Exit(connectionListLock);
        }

        /// <summary>
        /// Returns the flag without locking. The callers' Sleep(100) loops poll it before
        /// LockUnLockConnection(true), which then blocks on the monitor in any case.
        /// </summary>
        public bool IsConnectionListLocked()
        {
            return isConnectionListLocked;
        }
        #endregion
    }
}
