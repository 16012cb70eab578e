/*
 * Runs a SocketServer and SocketClient over loopback, each fact on its own fixed ports from 19501
 * to 19505. Server and client events fire on other threads, so the tests record results in locals
 * or locked lists and poll for them with WaitFor instead of reading them at once. Connect retries
 * until the listener is up, and StartServer attaches the accept handler before Start. DataPackage
 * is tested both over the wire and offline, splitting data into 1024-byte packages and rebuilding
 * them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Talravan.Net.Sockets;
using Xunit;

namespace Talravan.Tests
{
    public class SocketTests
    {
        /// <summary>
        /// Polls up to 250 times at 20 ms, about 5 s, then checks once more so that a timeout fails
        /// the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 250 && !condition(); i++)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// Count is 1-based, and the list is read under its lock because OnAccepted adds to it from
        /// another thread.
        /// </summary>
        private static SocketClient WaitAccepted(List<SocketClient> accepted, int count)
        {
            WaitFor(() => { lock (accepted) return accepted.Count >= count; });
            lock (accepted) return accepted[count - 1];
        }

        /// <summary>
        /// Retries a refused connection every 20 ms and rethrows once i passes 100, after 102
        /// attempts.
        /// </summary>
        private static SocketClient Connect(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return SocketClient.CreateSocketClient(new IPEndPoint(IPAddress.Loopback, port));
                }
                catch (System.Net.Sockets.SocketException)
                {
                    if (i > 100) throw;
                    Thread.Sleep(20);
                }
            }
        }

        private static SocketServer StartServer(int port, List<SocketClient> accepted)
        {
            SocketServer server = new SocketServer(new IPEndPoint(IPAddress.Loopback, port));
            // Attached before Start so no early connection is missed.
            server.OnAccepted += delegate(object send) { lock (accepted) accepted.Add((SocketClient)send); };
            server.Start();
            return server;
        }

        [Fact]
        public void ServerAcceptsAnswersAndClosesClient()
        {
            List<SocketClient> accepted = new List<SocketClient>();
            string received = null, sent = null, answer = null;
            bool closed = false;
            SocketServer server = StartServer(19501, accepted);
            server.OnReceived += delegate(object send, SocketReceiveEventArgs e)
            {
                received = e.ReceiveText;
                ((SocketClient)send).Send("got:" + e.ReceiveText);
            };
            server.OnSend += delegate(object send, SocketReceiveEventArgs e) { sent = e.SendText; };
            server.OnConnClose += delegate(object send) { closed = true; };
            // A second Start on a running server throws exactly Exception.
            Assert.Throws<Exception>(() => server.Start());

            SocketClient client = Connect(19501);
            client.OnReceived += delegate(object send, SocketReceiveEventArgs e) { answer = e.ReceiveText; };
            SocketClient peer = WaitAccepted(accepted, 1);
            Assert.Equal(1, server.Pool.Count);
            // The pool is keyed by the client's ID.
            Assert.Same(peer, server.Pool[peer.ID]);

            client.Send("hello 你好");
            WaitFor(() => answer != null);
            Assert.Equal("hello 你好", received);
            // The reply sent from the receive handler raises the server's OnSend with its text.
            Assert.Equal("got:hello 你好", sent);
            Assert.Equal("got:hello 你好", answer);

            client.Close();
            WaitFor(() => closed);
            // Closing from the client side raises OnConnClose and removes the peer from the pool.
            Assert.Equal(0, server.Pool.Count);

            // The connect and send happen while this thread holds the server's LockFlag, and the
            // message must still be received.
            lock (server.LockFlag)
            {
                Connect(19501).Send("sent at once");
                Thread.Sleep(200);
            }
            WaitFor(() => received == "sent at once");
            server.Stop();
            // Stopping twice throws as well.
            Assert.Throws<Exception>(() => server.Stop());
        }

        [Fact]
        public void PackagedDataArrivesInOneReceive()
        {
            List<byte[]> received = new List<byte[]>();
            SocketServer server = StartServer(19502, new List<SocketClient>());
            server.OnReceived += delegate(object send, SocketReceiveEventArgs e) { lock (received) received.Add(e.Data); };
            SocketClient client = Connect(19502);

            byte[] data = new byte[2500];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i % 251);
            byte[] packaged = DataPackage.GetBytes(DataPackage.GetDataPackages(data, 1024), 1024);
            client.SendByte(packaged);
            WaitFor(() => { lock (received) return received.Count > 0; });
            // Waits a little longer so that a second, unexpected receive would be caught by
            // Assert.Single.
            Thread.Sleep(100);
            lock (received)
            {
                Assert.Single(received);
                Assert.Equal(data, received[0]);
            }

            byte[] small = Encoding.UTF8.GetBytes("small");
            List<byte> twoInOne = new List<byte>(packaged);
            twoInOne.AddRange(DataPackage.GetBytes(DataPackage.GetDataPackages(small, 1024), 1024));
            // Two packaged messages arrive in one send, then a third follows; each must come out
            // as its own receive, in order.
            client.SendByte(twoInOne.ToArray());
            client.SendByte(packaged);
            WaitFor(() => { lock (received) return received.Count > 3; });
            lock (received)
            {
                Assert.Equal(data, received[1]);
                Assert.Equal(small, received[2]);
                Assert.Equal(data, received[3]);
            }
            client.Close();
            server.Stop();
        }

        [Fact]
        public void DataPackageSplitsAndRebuildsPackages()
        {
            byte[] data = Encoding.UTF8.GetBytes(new string('x', 2500));
            IList<DataPackage> packages = DataPackage.GetDataPackages(data, 1024);
            Assert.Equal(3, packages.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(i, packages[i].DataIndex);
                Assert.Equal(3, packages[i].DataCount);
                Assert.Equal(packages[0].DataGroupName, packages[i].DataGroupName);
            }
            // From the formula, each package carries a 52-byte header and 972 data bytes: two full
            // packages take 2048 bytes, and the last holds 52 + 556 = 608, for 2656 in all, with
            // no padding.
            Assert.Equal(2 * 1024 + 52 + 2500 - 2 * 972, DataPackage.GetBytes(packages, 1024).Length);

            byte[] bytes = packages[1].GetBytes(1024);
            Assert.True(DataPackage.IsPackage(bytes));
            DataPackage back = DataPackage.GetDataPackage(bytes);
            Assert.Equal(1, back.DataIndex);
            Assert.Equal(3, back.DataCount);
            Assert.Equal(packages[0].DataGroupName, back.DataGroupName);
            Assert.Equal(packages[1].Data, back.Data);

            Assert.False(DataPackage.IsPackage(data));
            // 51 bytes is one short of the header, so no package can be read.
            Assert.Null(DataPackage.GetDataPackage(new byte[51]));
        }

        [Fact]
        public void PoolsDropClosedAndInvalidClients()
        {
            List<SocketClient> accepted = new List<SocketClient>();
            SocketServer server = StartServer(19503, accepted);
            SocketClient client = Connect(19503);
            SocketClientPool pool = new SocketClientPool();
            client.ID = "Client-A";
            pool.Add(client);
            Assert.Same(client, pool["Client-A"]);
            Assert.Equal(1, pool.GetSocketClients().Count);
            WaitAccepted(accepted, 1);
            client.Close();
            // The pool drops a closed client as soon as the client list is read, without any
            // explicit removal.
            Assert.Equal(0, pool.GetSocketClients().Count);

            WaitFor(() => server.Pool.Count == 0);
            Connect(19503);
            // Closing the server-side socket directly raises nothing, so the dead client stays in
            // the pool until ClearInvalidForPool removes it.
            WaitAccepted(accepted, 2).socket.Close();
            Thread.Sleep(200);
            Assert.Equal(1, server.Pool.Count);
            server.ClearInvalidForPool();
            Assert.Equal(0, server.Pool.Count);
            server.Stop();
        }

        [Fact]
        public void ServerHandsItsReceiveLimitToItsClients()
        {
            List<SocketClient> accepted = new List<SocketClient>();
            SocketServer server = StartServer(19504, accepted);
            // Set after Start but before the connection, and still handed to the accepted client.
            server.LimitReceiveSpeed = 64;
            Connect(19504);
            Assert.Equal(64, WaitAccepted(accepted, 1).LimitReceiveSpeed);

            SocketServer other = new SocketServer(new IPEndPoint(IPAddress.Loopback, 19505));
            other.LimitReceiveSpeed = 32;
            // The other server is never started; its CreateSocketClient connects to the first
            // server's port, yet the client takes the other server's limit and has it as
            // ParentServer.
            SocketClient created = other.CreateSocketClient(new IPEndPoint(IPAddress.Loopback, 19504));
            Assert.Equal(32, created.LimitReceiveSpeed);
            Assert.Same(other, created.ParentServer);
            created.Close();
            server.Stop();
        }
    }
}
