using System.Net.Sockets;
using System.Text;
namespace Automation.ProxyServer
{
    /// <summary>
    /// The WebSocket side of the user context: the current frame, the protocol, and sending.
    /// </summary>
    public partial class UserContext
    {
        /// <summary>
        /// Gets or sets the frame being received.
        /// </summary>
        public DataFrame DataFrame { get; set; }
        /// <summary>
        /// Gets or sets the protocol the handshake settled on.
        /// </summary>
        public Protocol Protocol { get; set; }
        /// <summary>
        /// Gets or sets the path of the opening request.
        /// </summary>
        public string RequestPath { get; set; }

        /// <summary>
        /// Marks the connection connected.
        /// </summary>
        public void OnConnect()
        {
            Connection.Connected = true;
        }
        /// <summary>
        /// Called once the handshake has succeeded: nothing more to do in this program.
        /// </summary>
        public void OnConnected()
        {
        }
        /// <summary>
        /// Called for each complete frame: the proxy reads the frame itself.
        /// </summary>
        public void OnReceive()
        {
        }

        /// <summary>
        /// Sends a frame, as it is when raw, and shuts the socket down afterwards when close.
        /// </summary>
        public void Send(DataFrame dataFrame, bool raw, bool close)
        {
            Connection.SendReady.WaitOne();
            try
            {
                Connection.clientSocket.Send(raw ? dataFrame.AsRaw() : dataFrame.AsFrame());
                if (close)
                    Connection.clientSocket.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                Connection.SendReady.Release();
            }
        }
        /// <summary>
        /// Sends text, as a text frame unless raw.
        /// </summary>
        public void Send(string data, bool raw, bool close)
        {
            Send(Encoding.UTF8.GetBytes(data), raw, close);
        }
        /// <summary>
        /// Sends bytes, as a text frame unless raw.
        /// </summary>
        public void Send(byte[] data, bool raw, bool close)
        {
            DataFrame dataFrame = new DataFrame();
            dataFrame.Append(data, false);
            Send(dataFrame, raw, close);
        }
    }
}
