using System;
using System.Net.Sockets;
using System.Text;

namespace PolicyFileServer {
    /// <summary>
    /// Answers one client of the policy listener: the policy for a policy request, nothing for
    /// anything else. The client is closed either way.
    /// </summary>
    internal class PolicyFileResponder {
        private const string PolicyRequest = "<policy-file-request/>";
        private readonly Socket client;
        private readonly byte[] policy;
        private readonly byte[] buffer = new byte[256];

        public PolicyFileResponder(Socket client, byte[] policy) {
            this.client = client;
            this.policy = policy;
            try {
                client.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), null);
            }
            catch (SocketException) {
                client.Close();
            }
        }
        private void OnReceive(IAsyncResult result) {
            try {
                int count = client.EndReceive(result);
                if (Encoding.UTF8.GetString(buffer, 0, count).TrimEnd('\0') == PolicyRequest) {
                    client.Send(policy);
                }
            }
            catch (SocketException) {
            }
            finally {
                client.Close();
            }
        }
    }
}
