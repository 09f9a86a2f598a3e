/*
 * Creates the proxy server and sends its message, binding and lost-connection events to the
 * console. It then starts the policy listener and the server. A policy listener that fails to
 * start is only reported, so the proxy still starts, and Ctrl+C calls the server's Stop.
 */
namespace Automation.ProxyServer
{
    using System;

    /// <summary>
    /// Starts the proxy server and the socket-policy listener.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ProxyServer proxyServer = new ProxyServer();
            proxyServer.OnMessageEvent += Console.WriteLine;
            proxyServer.OnServiceBound += (clientID, serviceID) => Console.WriteLine("OnServiceBound: " + clientID + " " + serviceID);
            proxyServer.OnLostConnection += (clientID, serviceID) => Console.WriteLine("OnLostConnection: " + clientID + " " + serviceID);
            try
            {
                new SocketListener().StartListening();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Policy listener not started: " + ex.Message);
            }
            Console.CancelKeyPress += (sender, e) => proxyServer.Stop();
            proxyServer.Start();
        }
    }
}
