/*
 * Handles data read from a client connection. Until the connection is set up, the data goes to the
 * handshake handler. After that, the receive buffer is appended to the user context's data frame.
 * The connection is dropped if the frame grows past MaxFrameSize; otherwise the frame's state
 * decides whether to deliver it, answer a close, answer a ping or end a pong.
 */
using System;
using System.Collections.Generic;
using Automation.ProxyServer;
using Automation.ProxyServer.Handlers;

internal class DataFrameHandler : Handler {
    public override void HandleRequest(SocketConnection connection) {
        if (connection.IsSetup) {
            connection.UserContext.DataFrame.Append(connection.dataBuffer, true);

            // The size check runs after the append. An oversized frame disconnects at once and
            // skips the state dispatch.
            if (connection.UserContext.DataFrame.Length > connection.MaxFrameSize) {
                connection.Disconnect();
                return;
            }

            switch (connection.UserContext.DataFrame.State) {
            case DataFrame.DataState.Complete:
                connection.UserContext.OnReceive();
                break;
            case DataFrame.DataState.Closed:
                // A close is answered by sending a new frame made from the current one.
                connection.UserContext.Send(connection.UserContext.DataFrame.CreateInstance(), false, true);
                break;
            case DataFrame.DataState.Ping:
                // The ping is marked Complete before the pong is built. The pong then gets the
                // array of each raw segment of the ping appended to it.
                connection.UserContext.DataFrame.State = DataFrame.DataState.Complete;

                DataFrame pong = connection.UserContext.DataFrame.CreateInstance();
                pong.State = DataFrame.DataState.Pong;

                List<ArraySegment<byte>> raw = connection.UserContext.DataFrame.AsRaw();
                foreach (ArraySegment<byte> data in raw) {
                    pong.Append(data.Array, false);
                }

                connection.UserContext.Send(pong, false, false);
                break;
            case DataFrame.DataState.Pong:
                // A pong is only marked Complete and is not passed to OnReceive.
                connection.UserContext.DataFrame.State = DataFrame.DataState.Complete;
                break;
            }
        }
        else {
            Handshake.ProcessHandshake(connection);
        }
    }
}
