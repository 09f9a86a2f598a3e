using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PolicyFileServer;

internal class SocketListener {
    static SocketListener() {
        IsEnabled = false;
    }
    private Socket listener;
    private byte[] policyBytes;
    public static bool IsEnabled;

    /// <summary>
    /// Ends each accept and starts the next one, so the listener keeps taking clients one after
    /// another.
    /// </summary>
    public void OnAccept(IAsyncResult result) {
        Socket client = null;

        try {
            client = listener.EndAccept(result);
        }
        catch (SocketException) {
            listener.BeginAccept(new AsyncCallback(OnAccept), null);
            return;
        }
        catch {
            return;
        }

        new PolicyFileResponder(client, policyBytes);

        // A socket error queues the next accept too; only a closed listener stops listening.
        listener.BeginAccept(new AsyncCallback(OnAccept), null);
    }
    /// <summary>
    /// Loads the policy file, listens on port 943 of all addresses and begins the first accept.
    /// </summary>
    public void StartListening() {
        policyBytes = File.ReadAllBytes(Path.Combine(Common.Routines.GetApplicationPath(), "clientaccesspolicy.xml"));
        listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Any, 943));
        listener.Listen(10);
        listener.BeginAccept(new AsyncCallback(OnAccept), null);
        IsEnabled = true;
    }
    public void StopListening() {
        listener.Close();
        IsEnabled = false;
    }
}
