namespace Automation.ProxyServer
{
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Watches the proxy's connections and binds each registered consumer to a connected service
    /// of the same technology and mapping.
    /// </summary>
    public class ServiceMonitor
    {
        /// <summary>
        /// Delegate ServiceMonitorEventHandler
        /// </summary>
        /// <param name="clientID">The consumer's client ID.</param>
        /// <param name="serviceID">The service's client ID.</param>
        public delegate void ServiceMonitorEventHandler(string clientID, string serviceID);

        /// <summary>
        /// Event raised when a consumer has been bound to a service.
        /// </summary>
        public event ServiceMonitorEventHandler ClientVistaRequest;

        private ProxyServer proxyServer;

        private Timer timer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceMonitor"/> class.
        /// </summary>
        /// <param name="proxyServer">The proxy server whose connections are watched.</param>
        public ServiceMonitor(ProxyServer proxyServer)
        {
            this.proxyServer = proxyServer;
        }

        /// <summary>
        /// Starts watching the connections, about every half second.
        /// </summary>
        public void InitSockets()
        {
            this.timer = new Timer(this.BindConsumers, null, 500, 500);
        }

        /// <summary>
        /// Stops watching the connections.
        /// </summary>
        public void CloseClientVistaSocket()
        {
            if (this.timer != null)
                this.timer.Dispose();
        }

        private void BindConsumers(object state)
        {
            List<SocketConnection> bound = new List<SocketConnection>();
            lock (this.proxyServer)
            {
                if (this.proxyServer.IsConnectionListLocked())
                    return;
                try
                {
                    this.proxyServer.LockUnLockConnection(true);
                    foreach (SocketConnection consumer in this.proxyServer.Connections)
                    {
                        if (consumer.ClientType != SocketConnection.ConnectionTypes.Consumer || consumer.MappingValue == null
                            || !string.IsNullOrEmpty(consumer.ServiceID))
                            continue;
                        SocketConnection service = this.proxyServer.Connections.Find(
                            p => p.ClientType == SocketConnection.ConnectionTypes.Service
                             && !string.IsNullOrEmpty(p.ClientID)
                              && p.Technology == consumer.Technology
                               && p.MappingValue == consumer.MappingValue
                                && !p.clientSocket.Poll(1, SelectMode.SelectRead));
                        if (service != null)
                        {
                            consumer.ServiceID = service.ClientID;
                            bound.Add(consumer);
                        }
                    }
                }
                finally
                {
                    this.proxyServer.LockUnLockConnection(false);
                }
            }
            foreach (SocketConnection consumer in bound)
            {
                if (this.ClientVistaRequest != null)
                    this.ClientVistaRequest(consumer.ClientID, consumer.ServiceID);
            }
        }
    }
}
