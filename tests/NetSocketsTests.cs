using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    public class NetSocketsTests
    {
        [Fact]
        public void DataProtocol_CutsMessagesOutOfTheReceivedBytes()
        {
            // Frames start with 1,1 and end with 9,9.
            Win32DataProtocol protocol = new Win32DataProtocol(new byte[] { 1, 1 }, new byte[] { 9, 9 });
            ArrayList buffer = new ArrayList();
            buffer.AddRange(new byte[] { 7, 7, 1, 1, 5 });
            // Junk before the start and an open frame give null, and the bytes wait in the buffer.
            Assert.Null(protocol.CheckData(buffer));
            buffer.AddRange(new byte[] { 6, 9 });
            // A single 9 isn't the end marker.
            Assert.Null(protocol.CheckData(buffer));
            buffer.AddRange(new byte[] { 9, 1, 1, 8, 9, 9 });
            // Each call cuts one frame and returns its body, dropping what lies before it; once
            // both are taken the buffer is empty.
            Assert.Equal(new byte[] { 5, 6 }, protocol.CheckData(buffer));
            Assert.Equal(new byte[] { 8 }, protocol.CheckData(buffer));
            Assert.Null(protocol.CheckData(buffer));
            Assert.Empty(buffer);
            // Deserialize undoes Serialize.
            Assert.Equal(new byte[] { 4, 2 }, protocol.Deserialize(protocol.Serialize(new byte[] { 4, 2 })));
        }

        [Fact]
        public void Socket_SendsFramedMessagesBothWays_AndSeesTheFarSideClose()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Win32DataProtocol protocol = new Win32DataProtocol(new byte[] { 1, 1 }, new byte[] { 9, 9 });
            List<byte[]> atServer = new List<byte[]>(), atClient = new List<byte[]>();
            ManualResetEvent received = new ManualResetEvent(false), disconnected = new ManualResetEvent(false);
            Win32Socket client = new Win32Socket(SocketType.Stream, SocketOptionLevel.Tcp);
            client.DataProtocol = protocol;
            client.Receive += (sender, data) => { atClient.Add(data); received.Set(); };
            client.Disconnected += socket => disconnected.Set();
            Assert.Equal(Win32SocketState.Disconnected, client.State);

            Assert.True(client.Connect((IPEndPoint)listener.LocalEndpoint));
            Assert.Equal(Win32SocketState.Connected, client.State);
            // The server end wraps the accepted Socket and answers every message with the string
            // ok, which the client gets as its two bytes.
            Win32Socket server = new Win32Socket(listener.AcceptSocket(), protocol, (sender, data) =>
            {
                atServer.Add(data);
                sender.Send("ok");
            });
            client.Send(new byte[] { 5, 6, 7 });
            // The reply arriving means the server handler already ran, so atServer is filled.
            Assert.True(received.WaitOne(3000));
            Assert.Equal(new byte[] { 5, 6, 7 }, atServer[0]);
            Assert.Equal(new byte[] { (byte)'o', (byte)'k' }, atClient[0]);

            // Disposing the server end must reach the client as Disconnected and set its State.
            server.Dispose();
            Assert.True(disconnected.WaitOne(3000));
            Assert.Equal(Win32SocketState.Disconnected, client.State);
            listener.Stop();
        }

        [Fact]
        public void Socket_DisconnectedWhileConnectingAgain_StaysDisconnected()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Win32Socket client = new Win32Socket(SocketType.Stream, SocketOptionLevel.Tcp);
            // With TryAgainConnection on, the lost link closed below starts a reconnect.
            client.TryAgainConnection = true;
            Assert.True(client.Connect((IPEndPoint)listener.LocalEndpoint));
            ManualResetEvent reconnecting = new ManualResetEvent(false);
            // the reconnect thread raises Connecting just before its attempt: the caller disconnects right then
            client.StateChanged += (sender, state) =>
            {
                if (state == Win32SocketState.Connecting)
                {
                    client.Disconnect();
                    reconnecting.Set();
                }
            };
            listener.AcceptSocket().Close();
            Assert.True(reconnecting.WaitOne(3000));
            // The pause gives a reconnect that ignored the Disconnect time to finish; the state
            // must still be Disconnected.
            Thread.Sleep(1000);
            Assert.Equal(Win32SocketState.Disconnected, client.State);
            listener.Stop();
        }
    }
}
