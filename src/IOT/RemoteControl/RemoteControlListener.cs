/*
 * Serves a JSON request/reply control channel over TCP. Start registers a FyServer on the given
 * port across all IPv4 interfaces. Each received chunk is decoded as UTF-8 JSON into a
 * RemoteCommand, passed to ReceiveCallback together with its connection, and the returned
 * RemoteResult is serialized back on the same socket. Any failure while decoding or handling
 * becomes a RemoteResult with Status "1" and the exception message.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using JalsaTor.Net.FyNetConnection;
using JalsaTor.Net.FyNetConnection.Src;
using JalsaTor.AssistantServices;

namespace JalsaTor.Net.IOT.RemoteControl
{
    /// <summary>
    /// 远程指令监听
    /// </summary>
    public class RemoteControlListener
    {
        #region 公共属性
        /// <summary>
        /// 服务上下文
        /// </summary>
        public IAssistantServiceContext ServiceContext { get; private set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; private set; }


        /// <summary>
        /// 接受数据回调
        /// </summary>
        public Func<StateObjectBase, RemoteCommand, RemoteResult> ReceiveCallback { get; private set; }
        #endregion
        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="serviceContext"></param>
        /// <param name="port"></param>
        /// <param name="receiveCallback"></param>
        public RemoteControlListener(IAssistantServiceContext serviceContext, int port, Func<StateObjectBase, RemoteCommand, RemoteResult> receiveCallback)
        {
            // The constructor only stores settings. Nothing listens until Start is called.
            ServiceContext = serviceContext;
            Port = port;
            ReceiveCallback = receiveCallback;
        }
        #endregion
        #region 公共方法
        /// <summary>
        /// 启动
        /// </summary>
        public void Start()
        {
            try
            {
                //监听端口
                ServiceContext.AddService<FyServer>(Guid.NewGuid().ToString("N")).Configure((service) =>
                {
                    var server = (FyServer)service;
                    // Listens on every IPv4 interface, reading at most 4096 bytes per receive.
                    server.SetIpAddress(IPAddress.Any)
                    .SetPort(Port)
                    .SetReceiveBufferSize(4096)
                    .SetSubPackageMode(SubPackageMode.None)
                    .SetExceptionCallback((ex, socket) =>
                    {
                        try
                        {
                            if (socket != null)
                            {
                                // A socket that raises an exception is disposed. An error from
                                // disposing is logged, not rethrown.
                                socket.Dispose();
                            }
                        }
                        catch (Exception exx)
                        {
                            FyLogContext.Write(exx.Message);
                        }
                    })
                    .SetReceiveCallback((server, stateObject, data) =>
                    {
                        try
                        {
                            // The whole data array is decoded, so each receive must hold one
                            // complete JSON object.
                            var json = Encoding.UTF8.GetString(data, 0, data.Length);
                            var command = JsonSerializer.Deserialize<RemoteCommand>(json, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                            // With no ReceiveCallback the result is null, and SendResult then
                            // replies with a default success result.
                            var result=ReceiveCallback?.Invoke(stateObject,command);
                            SendResult(stateObject, result);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from JSON parsing or from the callback are turned into an
                            // error reply, so the client still gets an answer.
                            var error = new RemoteResult();
                            error.SetError(ex.Message);
                            SendResult(stateObject, error);
                        }
                    });
                });
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
        #region 私有方法

        /// <summary>
        /// Writes one JSON reply synchronously. Send failures are logged, not thrown.
        /// </summary>
        private void SendResult(StateObjectBase stateObject,RemoteResult remoteResult)
        {
            try
            {
                // A null result is replaced by a default RemoteResult (Status "0", Error and Data
                // null).
                remoteResult= remoteResult==null ? new RemoteResult() : remoteResult;
                // UnsafeRelaxedJsonEscaping leaves non-ASCII text such as Chinese unescaped.
                // RemoteControlSender parses the reply with the same options.
                var json = JsonSerializer.Serialize(remoteResult, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                var bytes=Encoding.UTF8.GetBytes(json);
                stateObject.WorkSocket.Send(bytes);
            }
            catch (Exception ex)
            {
                FyLogContext.Write(ex.Message);
            }
        }
        #endregion
    }
}
