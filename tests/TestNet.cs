/*
 * Shared helpers for the network tests: a service context, a free loopback port, polling with a
 * timeout, a wait until a port accepts connections, and an exact-length socket read. Servers run
 * on background loops, so these helpers let tests wait on conditions instead of fixed sleeps.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalsaTor.AssistantServices;

namespace JalsaTor.Net.Tests
{
    /// <summary>
    /// 测试用的网络辅助方法
    /// </summary>
    internal static class TestNet
    {
        /// <summary>
        /// 新建服务上下文，线程池留足各服务的阻塞循环
        /// </summary>
        internal static IAssistantServiceContext Context()
        {
            return AssistantServiceContext.CreateService(200);
        }

        /// <summary>
        /// 取一个空闲端口
        /// </summary>
        internal static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener stops at once so the caller
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// 等待条件成立，超时返回false
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 10 ms; the condition is checked before the timeout, so a true result
            // counts even at the last check, and one already true returns at once.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// 等待端口开始监听
        /// </summary>
        internal static void WaitListening(int port)
        {
            Xunit.Assert.True(WaitUntil(() =>
            {
                try
                {
                    // A successful connect means the port is listening; refused connects retry
                    // until WaitUntil's default 10 seconds run out.
                    using var probe = new TcpClient();
                    probe.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }), "服务未开始监听");
        }

        /// <summary>
        /// 从流中读取指定字节数
        /// </summary>
        internal static byte[] ReadExactly(Socket socket, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Receive may return fewer bytes than asked, so reading resumes at the offset; 0
                // means the peer closed and is raised as ConnectionReset, while timeouts follow
                // the socket's ReceiveTimeout.
                int n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                read += n;
            }
            return buffer;
        }
    }
}
