using System.Net;
namespace Automation.ProxyServer
{
    /// <summary>
    /// Represents user context within the ProxyServer. 
    /// Keeps reference to the Connection socket and exposes certain
    /// fields that are needed for sending replies to the client.     
    /// </summary>
    public partial class UserContext
    {
        /// <summary>
        /// Gets or sets reference to the ProxyServer instance.
        /// </summary>
        /// <value>The ProxyServer.</value>
        public ProxyServer ProxyServer { get; set; }
        /// <summary>
        /// Gets or sets the reference to the connection.
        /// </summary>
        /// <value>The connection.</value>
        public SocketConnection Connection { get; set; }
        /// <summary>
        /// Gets or sets the client address.
        /// </summary>
        /// <value>The client address.</value>
        public EndPoint ClientAddress { get; set; }
    }
}
