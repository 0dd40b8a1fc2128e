/*
 * Exercises the LSTP layer over loopback: calls in both directions, error statuses, named
 * connections, file transfer with its begin and end hooks and retries, and controller routing
 * through the MC server and client. Each test takes a fresh port from TestNet and starts a
 * listener through Listen, which returns only once the port accepts connections. Only then are
 * LSTPConnection clients created. Call turns the callback-based BeginCall into a blocking wait, so
 * assertions run in order on the test thread. Handlers run elsewhere, so counters are bumped with
 * Interlocked and checked through TestNet.WaitUntil.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JalsaTor.IO;
using JalsaTor.Net.LSTP;
using JalsaTor.Net.LSTP.MC;
using Xunit;

namespace JalsaTor.Net.Tests
{
    /// <summary>
    /// 供MC路由的控制器（测试程序集即入口程序集）
    /// </summary>
    public class DemoController : LSTPControllerBase
    {
        /// <summary>
        /// Answers with the router exactly as the caller sent it, so the routing test can see that
        /// matching ignores case while the request keeps its original spelling.
        /// </summary>
        [LSTPApi]
        public CSon Hello()
        {
            var result = new CSon(CSon.CSonTypes.CSDictionary);
            result.Add("hello", Request.Router);
            return result;
        }

        /// <summary>
        /// Returns the body unchanged, letting the test check that a CSon argument is bound from
        /// the request body.
        /// </summary>
        [LSTPApi]
        public CSon Echo(CSon body)
        {
            return body;
        }

        /// <summary>
        /// Throws on purpose; the routing test expects status 1 with the exception message as the
        /// error text.
        /// </summary>
        [LSTPApi]
        public CSon Boom()
        {
            throw new InvalidOperationException("boom");
        }
    }

    public class LstpTests
    {
        #region 辅助
        /// <summary>
        /// Sends one request and blocks until its response arrives, failing the test with a message
        /// after 10 seconds. The optional head callback edits the request head before sending, as
        /// the raw file-block test does.
        /// </summary>
        private static LSTPResponse Call(LSTPConnection connection, string router, CSon body = null, Action<CSon> head = null)
        {
            var request = new LSTPWebRequest(router) { Body = body };
            head?.Invoke(request.Head);
            var done = new TaskCompletionSource<LSTPResponse>();
            // TrySetResult rather than SetResult keeps a repeated callback from throwing.
            connection.BeginCall(request, response => done.TrySetResult(response));
            Assert.True(done.Task.Wait(10000), "无响应");
            return done.Task.Result;
        }

        private static CSon Text(string key, string value)
        {
            var result = new CSon(CSon.CSonTypes.CSDictionary);
            result.Add(key, value);
            return result;
        }

        /// <summary>
        /// Returns only after the port accepts TCP connections, so a client created right after
        /// will not be refused.
        /// </summary>
        private static LSTPListener Listen(int port, Action<LSTPConnection> onAccept, Action<LSTPRequest, LSTPWebResponse> onRequest)
        {
            TestNet.Context();
            var listener = new LSTPListener(IPAddress.Loopback, port);
            listener.Listen(onAccept, onRequest);
            TestNet.WaitListening(port);
            return listener;
        }
        #endregion

        [Fact]
        public void CallsGoBothWays()
        {
            int port = TestNet.FreePort();
            bool zeroThrew = false;
            // Naming the accepted connection c1 lets FindConnection look it up later for
            // server-to-client calls.
            var listener = Listen(port, conn => conn.Name = "c1", (request, response) =>
            {
                if (request.Router == "/err")
                {
                    response.WriteError(2, "msg");
                    // WriteError with status 0 must throw, since 0 is the success status callers
                    // see; the outcome is kept in a flag and asserted after the /err call returns.
                    zeroThrew = Assert.ThrowsAny<Exception>(() => response.WriteError(0, "x")) != null;
                    return;
                }
                var body = new CSon(CSon.CSonTypes.CSDictionary);
                body.Add("router", request.Router);
                body.Add("media", request.MediaType.StringValue);
                body.Add("echo", request.Body["x"].StringValue);
                response.Write(body);
            });
            // The client's own handler answers when the listener calls into it over the same
            // connection.
            var client = new LSTPConnection(IPAddress.Loopback, port, (request, response) => response.Write(Text("client", request.Body["q"].StringValue)));

            var ok = Call(client, "/a/b", Text("x", "hi"));
            Assert.Equal(0, ok.Status);
            Assert.Equal("/a/b", ok.Body["router"].StringValue);
            Assert.Equal("cson", ok.Body["media"].StringValue);
            Assert.Equal("hi", ok.Body["echo"].StringValue);
            var error = Call(client, "/err");
            Assert.Equal(2, error.Status);
            Assert.Equal("msg", error.Error);
            Assert.True(zeroThrew);

            // The name is set in the accept callback on the listener's side, so the test waits for
            // it instead of assuming it is there.
            Assert.True(TestNet.WaitUntil(() => listener.FindConnection("c1") != null));
            var back = Call(listener.FindConnection("c1"), "/to/client", Text("q", "ping"));
            Assert.Equal(0, back.Status);
            Assert.Equal("ping", back.Body["client"].StringValue);
            Assert.Null(listener.FindConnection("c2"));
            // An unknown name gives null, while an empty name is expected to throw.
            Assert.ThrowsAny<Exception>(() => listener.FindConnection(""));

            //关闭自动重连后，断开不再重连
            int dropped = 0;
            // A separate connection with automatic reconnect off; setting SimClient.IsConnect to
            // false drops its link.
            var once = new LSTPConnection(IPAddress.Loopback, port, (request, response) => { }) { IsAutoReconnect = false };
            once.OnDisConnect = c => Interlocked.Increment(ref dropped);
            once.SimClient.IsConnect = false;
            Assert.True(TestNet.WaitUntil(() => dropped == 1));
            // After the single disconnect event, a short pause checks that nothing brought the
            // link back.
            Thread.Sleep(300);
            Assert.False(once.SimClient.IsConnect);
        }

        [Fact]
        public void FilesArriveWholeBothWays()
        {
            int port = TestNet.FreePort();
            var dir = Directory.CreateTempSubdirectory().FullName;
            var source = Path.Combine(dir, "source.bin");
            // 3,158,073 bytes, not a whole number of mebibytes; the fixed seed makes a failure
            // repeatable.
            var content = new byte[3 * 1024 * 1024 + 12345];
            new Random(5).NextBytes(content);
            File.WriteAllBytes(source, content);
            int begins = 0, ends = 0;
            FileRequest ended = null;
            LSTPConnection serverSide = null;
            var listener = Listen(port, conn => serverSide = conn, (request, response) => { });
            // The receive hook sees the sender's tag and chooses where the file is stored, here
            // dir/in/dest.bin.
            listener.OnBeginReceiveFile = file =>
            {
                Interlocked.Increment(ref begins);
                Assert.Equal("tag1", file.Tag);
                return new ReceiveFileConfig { Path = Path.Combine(dir, "in"), DestName = "dest.bin" };
            };
            listener.OnEndReceiveFile = file =>
            {
                Interlocked.Increment(ref ends);
                ended = file;
            };
            var client = new LSTPConnection(IPAddress.Loopback, port, (request, response) => { });
            int finished = 0;
            client.BeginSendFile(source, "tag1", () => Interlocked.Increment(ref finished));

            // After up to 30 seconds the stored file must match byte for byte, and each hook must
            // have run once for the whole file.
            Assert.True(TestNet.WaitUntil(() => finished == 1, 30000), "发送端未完成");
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(dir, "in", "dest.bin")));
            Assert.Equal(1, begins);
            Assert.Equal(1, ends);
            Assert.Equal("tag1", ended.Tag);
            Assert.Equal(content.Length, ended.TotalLength);

            // The port in the name keeps this file apart from other runs, since the receiver
            // writes it into a shared folder.
            var small = Path.Combine(dir, "small-" + port + ".bin");
            File.WriteAllBytes(small, new byte[] { 1, 2, 3 });
            int smallFinished = 0;
            // With no receive hook on the client, the file is expected under the application's
            // files folder with its original name; a null tag is accepted.
            serverSide.BeginSendFile(small, null, () => Interlocked.Increment(ref smallFinished));
            Assert.True(TestNet.WaitUntil(() => smallFinished == 1), "服务端发送未完成");
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", Path.GetFileName(small))));
            // Checks that the reverse transfer did not fire the first transfer's completion
            // callback again.
            Thread.Sleep(200);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void LaterBlockOfUnknownTransferIsRefused()
        {
            int port = TestNet.FreePort();
            Listen(port, null, (request, response) => { });
            var client = new LSTPConnection(IPAddress.Loopback, port, (request, response) => { });

            // Posts one hand-made block straight to the file route, claiming to sit 1 MiB into a 2
            // MiB file under a transfer id that was never started; -2 is the expected refusal.
            var response = Call(client, "/tranfileforinter", new byte[] { 1 }, head =>
            {
                head.Add("totals", 2L * 1024 * 1024);
                head.Add("pos", 1024L * 1024);
                head.Add("length", 1);
                head.Add("fullname", "x.bin");
                head.Add("filename", "x.bin");
                head.Add("fileid", "unknown");
                head.Add("dfilename", "");
                head.Add("tag", "");
            });
            Assert.Equal(-2, response.Status);
        }

        [Fact]
        public void FailingBlockIsResentThenGivenUp()
        {
            int port = TestNet.FreePort();
            int attempts = 0, finished = 0;
            var listener = Listen(port, null, (request, response) => { });
            // Every attempt to start receiving fails, so the sender keeps resending the block.
            listener.OnBeginReceiveFile = file =>
            {
                Interlocked.Increment(ref attempts);
                throw new IOException("disk full");
            };
            var client = new LSTPConnection(IPAddress.Loopback, port, (request, response) => { });
            var source = Path.GetTempFileName();
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });

            client.BeginSendFile(source, "t", () => Interlocked.Increment(ref finished));
            // Exactly seven attempts in all are expected; the extra 300 ms shows no eighth
            // arrives, and the sender gives up without calling its completion callback.
            Assert.True(TestNet.WaitUntil(() => attempts >= 7));
            Thread.Sleep(300);
            Assert.Equal(7, attempts);
            Assert.Equal(0, finished);
        }

        [Fact]
        public void ControllersAreRoutedOnServerAndClient()
        {
            int port = TestNet.FreePort();
            TestNet.Context();
            // The MC server routes requests to [LSTPApi] methods such as those of DemoController;
            // its inner listener's accept callback captures the server side of the connection.
            var server = new LSTPMCServer(IPAddress.Loopback, port);
            LSTPConnection serverSide = null;
            server.LSTPListener.OnAcceptCallback = conn => serverSide = conn;
            TestNet.WaitListening(port);
            var client = new LSTPMCClient(IPAddress.Loopback, port);

            // Routes match without regard to case: /Demo/HELLO and /demo/echo both reach
            // DemoController.
            var hello = Call(client.LSTPConnection, "/Demo/HELLO");
            Assert.Equal(0, hello.Status);
            Assert.Equal("/Demo/HELLO", hello.Body["hello"].StringValue);
            var echo = Call(client.LSTPConnection, "/demo/echo", Text("v", "back"));
            Assert.Equal(0, echo.Status);
            Assert.Equal("back", echo.Body["v"].StringValue);
            // An unknown action answers -1, while a thrown exception answers 1 with its message.
            Assert.Equal(-1, Call(client.LSTPConnection, "/demo/none").Status);
            var boom = Call(client.LSTPConnection, "/demo/boom");
            Assert.Equal(1, boom.Status);
            Assert.Equal("boom", boom.Error);

            Assert.True(TestNet.WaitUntil(() => serverSide != null));
            // A call from server to client shows the MC client routes to the same controllers.
            var fromServer = Call(serverSide, "/demo/hello");
            Assert.Equal(0, fromServer.Status);
            Assert.Equal("/demo/hello", fromServer.Body["hello"].StringValue);
        }
    }
}
