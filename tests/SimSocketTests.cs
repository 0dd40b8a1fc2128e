/*
 * Tests the SimSocket layer: a SimServer hosted in a service context, SimClient connections
 * exchanging frames, and the raw handshake and frame bytes on the wire. StartServer records each
 * accepted client in _accepted and each received frame in _serverGot. It echoes frames of at least
 * four bytes beginning 'e','c', which gives SyncSender a reply. Tests either connect with
 * SimClient or speak the protocol directly through RawConnect with a hand-built Hello. Both
 * collections are instance fields, and xUnit makes a new instance per test, so nothing carries
 * over between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalsaTor.AssistantServices;
using JalsaTor.Net.SimSocket;
using Xunit;

namespace JalsaTor.Net.Tests
{
    public class SimSocketTests
    {
        #region 辅助
        /// <summary>
        /// Filled from the server's accept callback, in the order clients are accepted.
        /// </summary>
        private readonly ConcurrentQueue<SimClient> _accepted = new ConcurrentQueue<SimClient>();
        /// <summary>
        /// Lets a test wait, with a timeout, for each frame the server receives, paired with the
        /// client that sent it.
        /// </summary>
        private readonly BlockingCollection<(SimClient Client, FrameInfo Frame)> _serverGot = new BlockingCollection<(SimClient, FrameInfo)>();

        /// <summary>
        /// 启动服务端，回显以"echo"开头的帧
        /// </summary>
        private int StartServer(byte[] greeting = null)
        {
            int port = TestNet.FreePort();
            IAssistantServiceContext context = TestNet.Context();
            // Address, port and callbacks are set here, before context.Run.
            context.AddService<SimServer>("sim").Configure(service =>
            {
                var server = (SimServer)service;
                server.IpAddress = IPAddress.Loopback;
                server.Port = port;
                server.OnAccept = client =>
                {
                    _accepted.Enqueue(client);
                    // The optional greeting is sent from inside OnAccept, which the ten-client
                    // test relies on.
                    if (greeting != null)
                    {
                        client.Send(greeting);
                    }
                };
                server.OnReceive = (client, frame) =>
                {
                    // Random test payloads set their first byte to 0 so they never match this echo
                    // rule.
                    if (frame.Frame != null && frame.Frame.Length >= 4 && frame.Frame[0] == (byte)'e' && frame.Frame[1] == (byte)'c')
                    {
                        client.Send(frame.Frame);
                    }
                    // Every frame is recorded, echoed or not, after any echo has been sent.
                    _serverGot.Add((client, frame));
                };
            });
            context.Run();
            TestNet.WaitListening(port);
            return port;
        }

        private static SimClient Connect(int port, BlockingCollection<FrameInfo> got = null)
        {
            var client = new SimClient(IPAddress.Loopback, port);
            // OnReceive is set before Connect so a frame sent right at accept, such as the
            // greeting, is not missed.
            if (got != null)
            {
                client.OnReceive = (c, frame) => got.Add(frame);
            }
            client.Connect();
            // Connect is expected to complete the handshake before returning.
            Assert.True(client.IsConnect);
            return client;
        }

        /// <summary>
        /// 原始Hello包：头(2) + GUID(16) + 随机(16) + 异或(16) + 版本
        /// </summary>
        private static byte[] Hello(byte header, bool goodXor)
        {
            var guid = Guid.NewGuid().ToByteArray();
            var rnd = new byte[16];
            new Random().NextBytes(rnd);
            // The check bytes are guid XOR rnd; with goodXor false the lowest bit of each is
            // flipped, which the server must reject.
            var xor = guid.Select((b, i) => (byte)(b ^ rnd[i] ^ (goodXor ? 0 : 1))).ToArray();
            return new byte[] { header, 0x08 }.Concat(guid).Concat(rnd).Concat(xor).Concat(new byte[] { 1 }).ToArray();
        }

        private static Socket RawConnect(int port, byte[] hello)
        {
            // The receive timeout keeps ReadExactly from blocking forever if the server never
            // answers.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            socket.Connect(IPAddress.Loopback, port);
            socket.Send(hello);
            return socket;
        }
        #endregion

        [Fact]
        public void ServerAndClientExchangeFramesOfEveryLengthForm()
        {
            int port = StartServer();
            var clientGot = new BlockingCollection<FrameInfo>();
            var client = Connect(port, clientGot);
            Assert.True(TestNet.WaitUntil(() => !_accepted.IsEmpty));
            _accepted.TryPeek(out var serverSide);
            // The server side of a connection carries the same ID as the client.
            Assert.Equal(client.SimSocketInfo.ID, serverSide.SimSocketInfo.ID);

            var random = new Random(3);
            // 125 stays below the 126 length marker, 65535 is the most a two-byte length holds,
            // and 200000 needs a wider form. Zeroing the first byte keeps any payload from
            // starting 'e','c' and being echoed.
            var payloads = new[] { 125, 65535, 200000 }.Select(n => { var b = new byte[n]; random.NextBytes(b); b[0] = 0; return b; }).ToArray();
            for (int i = 0; i < payloads.Length; i++)
            {
                // Each side leaves a different frame unfinished (client the second, server the
                // third), so the finish flag is checked in both directions.
                client.Send(payloads[i], isFinish: i != 1);
                serverSide.Send(payloads[i], isFinish: i != 2);
            }
            for (int i = 0; i < payloads.Length; i++)
            {
                Assert.True(_serverGot.TryTake(out var atServer, 10000));
                Assert.Same(serverSide, atServer.Client);
                Assert.Equal(payloads[i], atServer.Frame.Frame);
                Assert.Equal(i != 1, atServer.Frame.IsFinished);
                Assert.True(clientGot.TryTake(out var atClient, 10000));
                Assert.Equal(payloads[i], atClient.Frame);
                Assert.Equal(i != 2, atClient.IsFinished);
            }
            // No extra or duplicated frames may follow.
            Assert.False(_serverGot.TryTake(out _, 200));
            Assert.False(clientGot.TryTake(out _, 0));
            client.Dispose();

            //端口已被占用时，监听失败经异常回调报告
            Exception failed = null;
            var busy = TestNet.Context();
            // A second server on the same port must report the bind failure through OnException
            // with AddressAlreadyInUse, while Run itself does not throw.
            busy.AddService<SimServer>("busy").Configure(service =>
            {
                var server = (SimServer)service;
                server.IpAddress = IPAddress.Loopback;
                server.Port = port;
                server.OnException = (ex, c) => failed = ex;
            });
            busy.Run();
            Assert.True(TestNet.WaitUntil(() => failed != null), "监听失败未报告");
            Assert.Equal(SocketError.AddressAlreadyInUse, Assert.IsType<SocketException>(failed).SocketErrorCode);
        }

        [Fact]
        public void PingKeepsQuietClientAndDroppedClientRetriesUntilItReconnectsUnderSameID()
        {
            int port = StartServer();
            var quiet = Connect(port);
            var dropped = Connect(port);
            int disconnects = 0, quietDisconnects = 0, refused = 0;
            quiet.OnDisConnect = c => Interlocked.Increment(ref quietDisconnects);
            dropped.OnDisConnect = c => Interlocked.Increment(ref disconnects);
            dropped.OnException = (ex, c) =>
            {
                if (ex is SocketException se && se.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    Interlocked.Increment(ref refused);
                }
            };
            Assert.True(TestNet.WaitUntil(() => _accepted.Count == 2));
            var serverSide = _accepted.Single(c => c.SimSocketInfo.ID == dropped.SimSocketInfo.ID);
            var start = DateTime.Now;
            var live = dropped.SimSocketInfo.RemoteEndPoint;
            // With the client aimed at a port nobody listens on, its reconnect attempts fail with
            // ConnectionRefused, showing it retries; disposing the server-side socket drops the
            // live link.
            dropped.SimSocketInfo.RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, TestNet.FreePort());
            serverSide.SimStateObject.workSocket.Dispose();

            // One ping interval plus 15 seconds; with a PingTime of 10 that is 25000 ms.
            var limit = (quiet.PingTime + 15) * 1000;
            Assert.True(TestNet.WaitUntil(() => refused > 0, limit), "未尝试重连");
            // Restoring the real endpoint lets the next retry succeed.
            dropped.SimSocketInfo.RemoteEndPoint = live;
            // The quiet client sends nothing itself, so a receive time after start plus PingTime-1
            // seconds is taken as the reply to its ping.
            Assert.True(TestNet.WaitUntil(() => quiet.SimStateObject.lastReceivedTime > start.AddSeconds(quiet.PingTime - 1), limit), "未收到pong");
            Assert.True(TestNet.WaitUntil(() => dropped.IsConnect), "未重连");
            // The reconnect keeps its ID: one disconnect, the same server-side SimClient receives
            // the frame, and OnAccept does not run again.
            Assert.Equal(1, disconnects);
            dropped.Send(new byte[] { 1, 2, 3 });
            Assert.True(_serverGot.TryTake(out var got, 10000));
            Assert.Same(serverSide, got.Client);
            Assert.Equal(2, _accepted.Count);
            Assert.True(quiet.IsConnect);
            Assert.Equal(0, quietDisconnects);
            quiet.Dispose();
            dropped.Dispose();
        }

        [Fact]
        public void FrameSentFromOnAcceptReachesEveryConnectingClient()
        {
            int port = StartServer(new byte[] { 5, 6, 7 });
            var got = new BlockingCollection<FrameInfo>();
            // All ten clients share one collection, so the loop counts ten greetings without
            // tracking which client got each.
            var clients = Enumerable.Range(0, 10).Select(i => Connect(port, got)).ToList();
            for (int i = 0; i < clients.Count; i++)
            {
                Assert.True(got.TryTake(out var frame, 10000));
                Assert.Equal(new byte[] { 5, 6, 7 }, frame.Frame);
            }
            clients.ForEach(c => c.Dispose());
        }

        [Fact]
        public void SyncSenderReturnsReplyOrTimesOut()
        {
            int port = StartServer();
            var client = Connect(port);
            var sender = new SyncSender();

            // An 'e','c' frame is echoed and returned as the reply; a frame the server does not
            // echo makes Send throw after the 300 ms timeout with the fixed message checked next.
            Assert.Equal(new byte[] { (byte)'e', (byte)'c', 9, 9 }, sender.Send(client, new byte[] { (byte)'e', (byte)'c', 9, 9 }, 10000));
            var ex = Assert.Throws<Exception>(() => sender.Send(client, new byte[] { 1, 2, 3, 4 }, 300));
            Assert.Equal("请求超时~", ex.Message);
            client.Dispose();
        }

        [Fact]
        public void DisposeClosesWithoutThrowingAndDoesNotReconnect()
        {
            int port = StartServer();
            int connects = 0;
            var client = new SimClient(IPAddress.Loopback, port);
            client.OnConnect = c => Interlocked.Increment(ref connects);
            client.Connect();
            Assert.Equal(1, connects);

            client.Dispose();
            // Send after Dispose is expected to throw ObjectDisposedException.
            Assert.ThrowsAny<ObjectDisposedException>(() => client.Send(new byte[] { 1 }, true, true));
            // Marking the disposed client disconnected must not start a reconnect: 1.5 seconds
            // later OnConnect has still run only once.
            client.IsConnect = false;
            Thread.Sleep(1500);
            Assert.Equal(1, connects);
        }

        [Fact]
        public void HelloWithWrongXorOrHeaderIsRefused()
        {
            int port = StartServer();
            // A bad check value and a wrong header byte are each answered 0x20 0x08 0x00; the
            // correct Hello gets 0x01 last and is the only client counted in _accepted.
            foreach (var hello in new[] { Hello(0x20, false), Hello(0x21, true) })
            {
                using var socket = RawConnect(port, hello);
                Assert.Equal(new byte[] { 0x20, 0x08, 0x00 }, TestNet.ReadExactly(socket, 3));
            }
            using var good = RawConnect(port, Hello(0x20, true));
            Assert.Equal(new byte[] { 0x20, 0x08, 0x01 }, TestNet.ReadExactly(good, 3));
            Assert.True(TestNet.WaitUntil(() => _accepted.Count == 1));
        }

        [Fact]
        public void SplitFrameIsDeliveredOnceAndTwoFramesInOneReceiveBoth()
        {
            int port = StartServer();
            using var socket = RawConnect(port, Hello(0x20, true));
            // Consume the three-byte handshake reply before sending frames.
            TestNet.ReadExactly(socket, 3);

            var payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // 0x80 marks a finished frame and 126 says a two-byte length follows, low byte first:
            // 300 becomes 0x2C 0x01.
            var frame = new byte[] { 0x80, 126, 300 & 0xff, 300 >> 8 }.Concat(payload).ToArray();
            // Three sends with pauses, cut inside the header and the payload, so the server must
            // reassemble and deliver exactly once.
            foreach (var part in new[] { frame.Take(1), frame.Skip(1).Take(100), frame.Skip(101) })
            {
                socket.Send(part.ToArray());
                Thread.Sleep(50);
            }
            Assert.True(_serverGot.TryTake(out var got, 10000));
            Assert.Equal(payload, got.Frame.Frame);
            Assert.False(_serverGot.TryTake(out _, 200));

            // Two frames in one send: 0x80, length 2, bytes 7 and 8; then 0x00, length 1, byte 9,
            // which arrives unfinished because its top bit is clear.
            socket.Send(new byte[] { 0x80, 2, 7, 8, 0x00, 1, 9 });
            Assert.True(_serverGot.TryTake(out var first, 10000));
            Assert.True(_serverGot.TryTake(out var second, 10000));
            Assert.Equal(new byte[] { 7, 8 }, first.Frame.Frame);
            Assert.True(first.Frame.IsFinished);
            Assert.Equal(new byte[] { 9 }, second.Frame.Frame);
            Assert.False(second.Frame.IsFinished);
        }
    }
}
