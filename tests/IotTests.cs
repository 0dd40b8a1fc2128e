/*
 * Integration tests for the IOT device edge. A single IOTService listens on a loopback port, and
 * each test plays a device over a real socket that announces a gateway number. Each test then
 * queues DeviceCommands through CommunicationManager and checks which bytes the device receives
 * and which callbacks run. CommunicationManager.TimeOut is static, so each test sets it before
 * use.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JalsaTor.AssistantServices;
using JalsaTor.Net.IOT.DeviceEdge;
using JalsaTor.Net.IOT.DeviceEdge.Communication;
using Xunit;

namespace JalsaTor.Net.Tests
{
    public class IotTests
    {
        #region 辅助
        /// <summary>
        /// 全部测试共用一个服务（指令队列是静态的）
        /// </summary>
        private static readonly Lazy<(IOTService Service, int Port)> Shared = new Lazy<(IOTService, int)>(() =>
        {
            int port = TestNet.FreePort();
            var service = new IOTService { serviceContext = TestNet.Context() };
            // Keeps the context handed to the start-up callback so a test can compare it with
            // serviceContext.
            service.StartUpCallback = context => _startedWith = context;
            var protocol = new BaseProtocol(port)
            {
                //设备以"GW"开头的数据报告自己的网关编号
                FilterFunc = (stateObject, data) =>
                {
                    var text = Encoding.ASCII.GetString(data);
                    // A payload starting with "GW" is taken whole as the gateway number and
                    // answered with false. Any other payload returns true.
                    if (text.StartsWith("GW"))
                    {
                        stateObject.GatewaySN = text;
                        return false;
                    }
                    return true;
                }
            };
            service.Start(new List<BaseProtocol> { protocol });
            return (service, port);
        });

        private static IAssistantServiceContext _startedWith;

        /// <summary>
        /// Connects as a device, sends sn and waits until the service maps sn to a state object
        /// other than previous. This way the old connection does not count after a reconnect.
        /// </summary>
        private static (Socket Device, IOTStateObject State) Device(string sn, IOTStateObject previous = null)
        {
            var (service, port) = Shared.Value;
            var device = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            device.Connect(IPAddress.Loopback, port);
            device.Send(Encoding.ASCII.GetBytes(sn));
            IOTStateObject found = null;
            Assert.True(TestNet.WaitUntil(() => (found = service.FindIOTStateObjectByGatewaySN(sn)) != null && found != previous));
            return (device, found);
        }

        private static string Read(Socket device, int count)
        {
            return Encoding.ASCII.GetString(TestNet.ReadExactly(device, count));
        }

        private static bool Quiet(Socket device, int ms)
        {
            // Poll takes microseconds; true here means nothing became readable within ms
            // milliseconds.
            return !device.Poll(ms * 1000, SelectMode.SelectRead);
        }
        #endregion

        [Fact]
        public void CommandsReachDeviceInOrderAndRepliesFireCallbacks()
        {
            CommunicationManager.TimeOut = 15;
            var (device, state) = Device("GW01");
            var (service, port) = Shared.Value;
            Assert.Same(service.serviceContext, _startedWith);
            // The lookup also filters by port. The right port finds the state, while another port
            // or an unknown number gives null.
            Assert.Same(state, service.FindIOTStateObjectByGatewaySN("GW01", port));
            Assert.Null(service.FindIOTStateObjectByGatewaySN("GW01", port + 1));
            Assert.Null(service.FindIOTStateObjectByGatewaySN("GW99"));

            int first = 0, second = 0;
            CommunicationManager.SendRange(new List<DeviceCommand>
            {
                new DeviceCommand(state, "q1", Encoding.ASCII.GetBytes("Q1"), (s, d) => Encoding.ASCII.GetString(d) == "R1", () => Interlocked.Increment(ref first)),
                new DeviceCommand(state, "q2", Encoding.ASCII.GetBytes("Q2"), (s, d) => Encoding.ASCII.GetString(d) == "R2", () => Interlocked.Increment(ref second)),
            });
            Assert.Equal("Q1", Read(device, 2));
            device.Send(Encoding.ASCII.GetBytes("XX"));
            // "XX" does not satisfy the first command's match, so for 400 ms Q2 is held back and
            // the callback has not run.
            Assert.True(Quiet(device, 400));
            Assert.Equal(0, first);

            device.Send(Encoding.ASCII.GetBytes("R1"));
            // Q2 arrives only after R1, and by then the first callback has run once.
            Assert.Equal("Q2", Read(device, 2));
            Assert.Equal(1, first);
            device.Send(Encoding.ASCII.GetBytes("R2"));
            Assert.True(TestNet.WaitUntil(() => second == 1));
            // Nothing further is sent after the last reply, and each callback ran exactly once.
            Assert.True(Quiet(device, 300));
            Assert.Equal(1, first);
            Assert.Equal(1, second);

            //重连后找到新连接
            using var again = Device("GW01", state).Device;
        }

        [Fact]
        public void UnansweredCommandsAreRetriedThenDropped()
        {
            CommunicationManager.TimeOut = 1;
            var (device, state) = Device("GW02");
            CommunicationManager.SendRange(new List<DeviceCommand>
            {
                new DeviceCommand(state, "a", Encoding.ASCII.GetBytes("A"), true, 0),
                new DeviceCommand(state, "b", Encoding.ASCII.GetBytes("B"), true, 2),
                new DeviceCommand(state, "c", Encoding.ASCII.GetBytes("C"), false, 0),
            });

            // The device sees A once, B three times and C once, in queue order, with B's repeats
            // before C.
            Assert.Equal("ABBBC", Read(device, 5));
            // 1.5 seconds of silence shows nothing is resent afterwards.
            Assert.True(Quiet(device, 1500));
            // Restores the value the other test uses; an assertion failing above skips this line.
            CommunicationManager.TimeOut = 15;
        }
    }
}
