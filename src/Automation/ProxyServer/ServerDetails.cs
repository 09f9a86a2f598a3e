/*
 * Holds the settings of one proxy server: the port it listens on and the subprotocols it offers.
 */
namespace Automation.ProxyServer {
    public struct ServerDetails {
        private int port;
        private string[] subProtocols;

        public int Port {
            get { return port; }
            set { port = value; }
        }
        public string[] SubProtocols {
            get { return subProtocols; }
            set { subProtocols = value; }
        }
    }
}
