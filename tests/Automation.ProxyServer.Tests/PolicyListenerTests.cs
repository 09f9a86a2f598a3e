/*
 * Starts the policy SocketListener once for the class and checks its replies on port 943. A
 * policy-file request gets the exact bytes of clientaccesspolicy.xml from the test output folder.
 * Any other text gets the connection closed with nothing sent.
 */
namespace Automation.ProxyServer.Tests
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using Xunit;

    public sealed class PolicyListenerFixture : IDisposable
    {
        private readonly SocketListener listener = new SocketListener();

        public PolicyListenerFixture()
        {
            this.listener.StartListening();
        }

        public void Dispose()
        {
            this.listener.StopListening();
        }
    }

    public class PolicyListenerTests : IClassFixture<PolicyListenerFixture>
    {
        /// <summary>
        /// The fixture parameter only makes xUnit start the listener before these tests.
        /// </summary>
        public PolicyListenerTests(PolicyListenerFixture listener)
        {
        }

        private static byte[] Exchange(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 943) { ReceiveTimeout = 5000 })
            using (MemoryStream reply = new MemoryStream())
            {
                byte[] data = Encoding.UTF8.GetBytes(request);
                client.GetStream().Write(data, 0, data.Length);
                // CopyTo reads until the listener closes the socket, so the result is the whole
                // reply. The 5 s timeout bounds a reply that never ends.
                client.GetStream().CopyTo(reply);
                return reply.ToArray();
            }
        }

        [Fact]
        public void PolicyRequestGetsTheShippedPolicy()
        {
            Assert.True(SocketListener.IsEnabled);
            byte[] policy = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clientaccesspolicy.xml"));
            // The request ends with a NUL character.
            Assert.Equal(policy, Exchange("<policy-file-request/>\0"));
        }

        [Fact]
        public void OtherTextIsClosedWithNoReply()
        {
            Assert.Empty(Exchange("GET / HTTP/1.1\r\n\r\n"));
        }
    }
}
