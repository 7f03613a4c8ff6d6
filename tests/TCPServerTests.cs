/*
 * Tests TCPServer end to end over loopback, with real TcpClient sockets speaking its framing: a
 * 4-byte length in BitConverter byte order, then the payload. The constructor gives each test a
 * server on a free port, with handlers that push every event into a blocking queue. Tests then
 * wait on those queues through Next, so a missing event fails after Timeout instead of hanging.
 * Dispose stops the server after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetworkServerComunication.Tests
{
    /// <summary>
    /// Tests of TCPServer on loopback. One class, so xunit runs them one at a time
    /// (the client table is static); each test's server is stopped by Dispose().
    /// </summary>
    public class TCPServerTests : IDisposable
    {
        /// <summary>
        /// Milliseconds used for every event wait, for the connect retries and for the client's
        /// ReceiveTimeout.
        /// </summary>
        private const int Timeout = 5000;

        private readonly TCPServer server = new TCPServer();
        /// <summary>
        /// The server raises these events, possibly off the test thread; blocking queues let the
        /// test thread wait for them in order.
        /// </summary>
        private readonly BlockingCollection<EndPoint> connected = new BlockingCollection<EndPoint>();
        private readonly BlockingCollection<IPEndPoint> disconnected = new BlockingCollection<IPEndPoint>();
        private readonly BlockingCollection<Tuple<byte[], TCPServer.StateObject>> received = new BlockingCollection<Tuple<byte[], TCPServer.StateObject>>();
        private readonly BlockingCollection<int> sent = new BlockingCollection<int>();
        private readonly BlockingCollection<Exception> errors = new BlockingCollection<Exception>();

        public TCPServerTests()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released so
            // the server can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            server.Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server.ListenAddress = "127.0.0.1";
            server.OnConnect += (sender, client) => connected.Add(client);
            server.OnDisconnect += (sender, client) => disconnected.Add(client);
            server.OnDataReceived += (sender, data, state) => received.Add(Tuple.Create(data, state));
            server.OnDataSent += (sender, count) => sent.Add(count);
            server.OnError += (sender, ex) => errors.Add(ex);
        }

        /// <summary>
        /// This runs even when the test has already called Stop, so the tests expect a second Stop
        /// to be harmless.
        /// </summary>
        public void Dispose()
        {
            server.Stop();
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            T item;
            // TryTake returns false once Timeout passes without an item, which fails the test with
            // this message.
            Assert.True(events.TryTake(out item, Timeout), "no event within the timeout");
            return item;
        }

        /// <summary>Connects to the server, trying again while its thread starts listening.</summary>
        private TcpClient Connect(string address = "127.0.0.1")
        {
            // The filter catches SocketException only within Timeout; after that it lets the
            // exception through and the test fails.
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                TcpClient client = new TcpClient(AddressFamily.InterNetwork);
                try
                {
                    client.Connect(IPAddress.Parse(address), server.Port);
                    client.ReceiveTimeout = Timeout;
                    return client;
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < Timeout)
                {
                    client.Dispose();
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// For "hello" on a little-endian machine this gives 05 00 00 00 followed by the five
        /// bytes.
        /// </summary>
        private static byte[] Frame(byte[] data)
        {
            return BitConverter.GetBytes((uint)data.Length).Concat(data).ToArray();
        }

        /// <summary>
        /// ReadExactly blocks until the buffer is full and throws if the stream ends first;
        /// ReceiveTimeout bounds each wait.
        /// </summary>
        private static byte[] ReadMessage(TcpClient client)
        {
            byte[] size = new byte[4];
            client.GetStream().ReadExactly(size);
            byte[] data = new byte[BitConverter.ToUInt32(size, 0)];
            client.GetStream().ReadExactly(data);
            return data;
        }

        /// <summary>Connects a client and sends a message, so that the server holds it in its table.</summary>
        private TcpClient ConnectAndGreet(out TCPServer.StateObject state)
        {
            TcpClient client = Connect();
            client.GetStream().Write(Frame(Encoding.UTF8.GetBytes("hello")));
            // Waiting for the greeting's OnDataReceived proves the server has taken the client,
            // and yields its per-client state.
            state = Next(received).Item2;
            return client;
        }

        [Fact]
        public void ClientConnectsAndLongMessageIsReceivedWhole()
        {
            server.Listen();
            using TcpClient client = Connect();
            Assert.Equal(client.Client.LocalEndPoint, Next(connected));

            // 250 bytes with values 0 to 249 make any lost, reordered or truncated byte visible.
            byte[] message = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
            client.GetStream().Write(Frame(message));

            Tuple<byte[], TCPServer.StateObject> got = Next(received);
            Assert.Equal(message, got.Item1);
            Assert.Equal(client.Client.LocalEndPoint, got.Item2.EndPoint);
        }

        [Fact]
        public void SendReachesTheClientThatSpoke()
        {
            // This handler runs in addition to the constructor's, so the message is both queued
            // and answered.
            server.OnDataReceived += (sender, data, state) => server.Send(state, "reply");
            server.Listen();
            TCPServer.StateObject state;
            using TcpClient client = ConnectAndGreet(out state);

            Assert.Equal("reply", Encoding.UTF8.GetString(ReadMessage(client)));
            // 9 is the 4-byte length plus the 5 bytes of "reply", so OnDataSent counts the whole
            // frame.
            Assert.Equal(9, Next(sent));
        }

        [Fact]
        public void BroadcastReachesEveryClient()
        {
            server.Listen();
            TCPServer.StateObject state;
            using TcpClient first = ConnectAndGreet(out state);
            using TcpClient second = ConnectAndGreet(out state);

            // The reads below expect "to all" as the first frame, so a null broadcast must send
            // nothing and not throw.
            server.Broadcast((byte[])null);
            server.Broadcast("to all");
            server.Broadcast(new byte[] { 1, 2, 3 });

            foreach (TcpClient client in new[] { first, second })
            {
                Assert.Equal("to all", Encoding.UTF8.GetString(ReadMessage(client)));
                Assert.Equal(new byte[] { 1, 2, 3 }, ReadMessage(client));
            }

            // clients that go while Broadcast walks the table
            TcpClient[] others = Enumerable.Range(0, 10).Select(i => ConnectAndGreet(out state)).ToArray();
            // Closing the clients on another task overlaps the closes with the Broadcast calls in
            // the loop, which must neither throw nor lose a disconnect.
            Task.Run(() => { foreach (TcpClient other in others) other.Dispose(); });
            Stopwatch watch = Stopwatch.StartNew();
            while (disconnected.Count < others.Length && watch.ElapsedMilliseconds < Timeout)
                server.Broadcast("busy");
            Assert.Equal(others.Length, disconnected.Count);
        }

        [Fact]
        public void ClosedClientRaisesOnDisconnectAndLeavesTheTable()
        {
            server.Listen();
            TCPServer.StateObject state;
            TcpClient client = ConnectAndGreet(out state);
            EndPoint endPoint = client.Client.LocalEndPoint;
            // Shutting down only the send side delivers end of stream to the server while this
            // socket can still read the server's close.
            client.Client.Shutdown(SocketShutdown.Send);

            Assert.Equal(endPoint, Next(disconnected));
            // the server has closed its side of the connection
            Assert.Equal(0, client.Client.Receive(new byte[1]));
            client.Close();
            // Send looks the client's socket up in the table: it is gone
            Assert.ThrowsAny<Exception>(() => server.Send(state, "gone"));
        }

        [Fact]
        public void StopDisconnectsClientsAndFreesThePort()
        {
            server.Listen();
            TCPServer.StateObject state;
            TcpClient[] clients = Enumerable.Range(0, 5).Select(i => ConnectAndGreet(out state)).ToArray();

            server.Stop();

            foreach (TcpClient client in clients)
            {
                // A read of 0 bytes means the server closed the connection; one OnDisconnect is
                // expected per client.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                Next(disconnected);
                client.Dispose();
            }
            // Refused connections show that Stop closed the listener; the following Listen must
            // bind the same port again.
            Assert.Throws<SocketException>(() => new TcpClient(AddressFamily.InterNetwork).Connect(IPAddress.Loopback, server.Port));

            server.Listen();
            using TcpClient again = ConnectAndGreet(out state);
        }

        [Fact]
        public void MessagesAreReceivedOneByOneWhereverTheReadsCutThem()
        {
            server.Listen();
            using TcpClient client = Connect();
            // NoDelay makes the two-byte write below go out at once instead of waiting to be
            // merged with the rest.
            client.NoDelay = true;

            // one write: ten 10-byte messages, an empty one and one of 250 bytes,
            // so the first 100-byte read ends inside the eighth message's length
            byte[][] messages = Enumerable.Range(0, 10).Select(i => Encoding.UTF8.GetBytes("message " + i + "!"))
                .Append(new byte[0]).Append(Enumerable.Repeat((byte)7, 250).ToArray()).ToArray();
            // Each "message i!" frame is 14 bytes, so seven frames fill 98 bytes and bytes 98–99
            // are the start of the eighth length. The empty message must still raise its own
            // event.
            client.GetStream().Write(messages.SelectMany(Frame).ToArray());
            foreach (byte[] message in messages)
                Assert.Equal(message, Next(received).Item1);

            // a length written in two parts, with a pause between them
            byte[] split = Frame(Encoding.UTF8.GetBytes("split"));
            // The server must keep the two length bytes it has across reads and join them with the
            // rest.
            client.GetStream().Write(split, 0, 2);
            Thread.Sleep(200);
            client.GetStream().Write(split, 2, split.Length - 2);
            Assert.Equal("split", Encoding.UTF8.GetString(Next(received).Item1));
            // No extra event may come from the split frame.
            Assert.Empty(received);
        }

        [Fact]
        public void ListenAddressChoosesTheAddress()
        {
            server.ListenAddress = "127.0.0.2";
            server.Listen();
            using TcpClient client = Connect("127.0.0.2");
            Assert.Throws<SocketException>(() => new TcpClient(AddressFamily.InterNetwork).Connect(IPAddress.Loopback, server.Port));
            server.Stop();

            server.ListenAddress = "nonsense";
            server.Listen();
            // An address that cannot be parsed reaches OnError as FormatException instead of being
            // thrown from Listen.
            Assert.IsType<FormatException>(Next(errors));
        }

        [Fact]
        public void ListenOnATakenPortRaisesOnError()
        {
            // Holding the port first makes the server's bind fail.
            TcpListener other = new TcpListener(IPAddress.Loopback, server.Port);
            other.Start();
            ManualResetEvent stopped = new ManualResetEvent(false);
            // a handler may stop the server from OnError
            server.OnError += (sender, ex) => { server.Stop(); stopped.Set(); };
            try
            {
                server.Listen();
                Assert.IsType<SocketException>(Next(errors));
                Assert.True(stopped.WaitOne(Timeout), "Stop() in OnError did not return");
            }
            finally
            {
                // In finally, the port is released even when an assertion fails.
                other.Stop();
            }
        }
    }
}
