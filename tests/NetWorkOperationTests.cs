/*
 * Drives the shared NetWorkOperation instance against a TcpListener on a loopback port chosen by
 * the system. Each test connects, accepts the link on the listener, and checks bytes on both ends:
 * exact sends, reads that wait for the full count, end-of-stream seen by the peer after closing or
 * reconnecting, and an orderly close versus a reset. The constructor starts the listener and
 * Dispose closes the client, so each test begins unlinked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Service.NetWork.Tests
{
    // Each test plays the device with a TcpListener on 127.0.0.1; the tests stay in one class so
    // that none runs beside another on the shared Instance.
    public class NetWorkOperationTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back.
        /// </summary>
        private TcpListener device = new TcpListener(IPAddress.Loopback, 0);
        private NetWorkOperation client = NetWorkOperation.Instance;
        private int port;

        public NetWorkOperationTests()
        {
            device.Start();
            port = ((IPEndPoint)device.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            // xUnit builds and disposes a fresh object per test, so closing here keeps one test's
            // link from carrying into the next through the shared Instance.
            client.CloseClient();
            device.Stop();
        }

        [Fact]
        public void ConnectSendAndRead()
        {
            Assert.True(client.ConnectToServer("127.0.0.1", port));
            using (TcpClient peer = device.AcceptTcpClient())
            {
                NetworkStream stream = peer.GetStream();
                client.SendCmdToServer(new byte[] { 1, 2, 3, 4 }, 3);
                byte[] sent = new byte[3];
                stream.ReadExactly(sent);
                Assert.Equal(new byte[] { 1, 2, 3 }, sent);

                stream.Write(new byte[] { 5, 6 });
                // The third byte arrives 200 ms after the first two, so a result of 3 shows the
                // read waits for the full count instead of returning after the first chunk, and
                // reply[3] stays 0.
                Task.Run(() => { Thread.Sleep(200); stream.Write(new byte[] { 7 }); });
                byte[] reply = new byte[4];
                Assert.Equal(3, client.ReadCmdFromServer(ref reply, 3));
                Assert.Equal(new byte[] { 5, 6, 7, 0 }, reply);
            }
        }

        [Fact]
        public void CloseEndsTheLink()
        {
            client.ConnectToServer("127.0.0.1", port);
            using (TcpClient peer = device.AcceptTcpClient())
            {
                client.CloseClient();
                // A zero-byte read means the peer saw an orderly close.
                Assert.Equal(0, peer.GetStream().Read(new byte[1]));
                Assert.Null(client.MyClient);
                Assert.False(client.isConnected);
            }
        }

        [Fact]
        public void InstanceIsShared()
        {
            Assert.Same(NetWorkOperation.Instance, NetWorkOperation.Instance);
        }

        [Fact]
        public void ConnectFailsWhenNothingListens()
        {
            device.Stop();
            Assert.False(client.ConnectToServer("127.0.0.1", port));
        }

        [Fact]
        public void SecondConnectClosesTheFirstLink()
        {
            client.ConnectToServer("127.0.0.1", port);
            using (TcpClient first = device.AcceptTcpClient())
            {
                Assert.True(client.ConnectToServer("127.0.0.1", port));
                Assert.Equal(0, first.GetStream().Read(new byte[1]));
            }
        }

        [Fact]
        public void SendWithoutLinkThrowsAndFailedWriteCloses()
        {
            client.CloseClient();
            // Assert.Throws matches the exact type, so this must be Exception itself, not a
            // subclass.
            Exception error = Assert.Throws<Exception>(() => client.SendCmdToServer(new byte[1], 1));
            Assert.Equal("未与下位机建立连接！", error.Message);

            client.ConnectToServer("127.0.0.1", port);
            using (TcpClient peer = device.AcceptTcpClient())
            {
                // A count of 2 exceeds the 1-byte buffer, and after the throw the link is dropped.
                Assert.Throws<ArgumentOutOfRangeException>(() => client.SendCmdToServer(new byte[1], 2));
                Assert.Null(client.MyClient);
                Assert.Equal(0, peer.GetStream().Read(new byte[1]));
            }
        }

        [Fact]
        public void ReadReportsWhenDeviceClosesOrResets()
        {
            client.ConnectToServer("127.0.0.1", port);
            using (TcpClient peer = device.AcceptTcpClient())
            {
                peer.GetStream().Write(new byte[] { 8, 9 });
                peer.Close();
                byte[] reply = new byte[4];
                // Two bytes sent before an orderly close still arrive, and the read stops at 2 of
                // the 4 asked for.
                Assert.Equal(2, client.ReadCmdFromServer(ref reply, 4));
                Assert.Equal(new byte[] { 8, 9, 0, 0 }, reply);
            }

            client.ConnectToServer("127.0.0.1", port);
            using (TcpClient peer = device.AcceptTcpClient())
            {
                // Closing with a zero timeout resets the connection, which surfaces as IOException
                // rather than a short count.
                peer.Client.Close(0);
                byte[] reply = new byte[4];
                Assert.Throws<IOException>(() => client.ReadCmdFromServer(ref reply, 4));
            }
        }
    }
}
