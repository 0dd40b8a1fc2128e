/*
 * Runs a one-process LSTP round trip. It takes a free loopback port and starts an LSTPMCServer
 * there. Once the port accepts connections, it sends a request with a name field to /greet/hello
 * through an LSTPMCClient and prints the reply. The reply arrives on a callback and is handed over
 * with a ManualResetEvent. The exit code is 0 only when an answer arrives with status 0.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalsaTor.IO;
using JalsaTor.Net.LSTP;
using JalsaTor.Net.LSTP.MC;

namespace Example
{
    /// <summary>
    /// 示例控制器，路由为 /greet/hello
    /// </summary>
    public class GreetController : LSTPControllerBase
    {
        [LSTPApi]
        public CSon Hello(CSon body)
        {
            var result = new CSon(CSon.CSonTypes.CSDictionary);
            // If the name key is absent, the indexer returns null and this line throws. A
            // non-string name gives "hello, ". For name "LSTP" the greeting is "hello, LSTP".
            result.Add("greeting", "hello, " + body["name"].StringValue);
            return result;
        }
    }

    /// <summary>
    /// 示例：启动LSTPMCServer，由LSTPMCClient调用其控制器并打印结果
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped again so the server
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            new LSTPMCServer(IPAddress.Loopback, port);
            //服务端在后台开始监听，等它接受连接
            for (int i = 0; i < 100 && !Accepts(port); i++)
            {
                // There are at most 100 probes 50 ms apart, about five seconds. The client is
                // created afterwards even if no probe succeeded.
                Thread.Sleep(50);
            }
            var client = new LSTPMCClient(IPAddress.Loopback, port);

            var request = new LSTPWebRequest("/greet/hello") { Body = new CSon(CSon.CSonTypes.CSDictionary) };
            request.Body.Add("name", "LSTP");
            var done = new ManualResetEvent(false);
            LSTPResponse response = null;
            // The callback stores the response before setting the event, so once WaitOne returns
            // true this thread sees it.
            client.LSTPConnection.BeginCall(request, r => { response = r; done.Set(); });
            if (!done.WaitOne(10000))
            {
                Console.WriteLine("no answer");
                return 1;
            }
            Console.WriteLine($"status {response.Status}: {response.Body["greeting"].StringValue}");
            return response.Status == 0 ? 0 : 1;
        }

        private static bool Accepts(int port)
        {
            try
            {
                using var tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
