/*
 * Runs a TCP listener as a background service: one task accepts connections one at a time, and
 * another periodically drops clients that have gone silent. Each accepted socket gets its own
 * state object. Its first read is treated as a hello, whose last byte selects the protocol handler
 * and whose guid becomes the key in clients. A guid seen before reattaches the new socket to the
 * existing SimClient, so holders of that object keep working. Later reads are split into frames:
 * Normal frames go to OnReceive and pings get pongs, and each handled read posts the next receive.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JalsaTor.AssistantServices;
using JalsaTor.Net.SimSocket.Protocals;

namespace JalsaTor.Net.SimSocket
{
    /// <summary>
    /// 服务端
    /// </summary>
    public class SimServer : IAssistantService
    {
        #region Ctor

        /// <summary>
        /// 后台服务配置
        /// </summary>
        private Action<IAssistantService> _configFun;
        /// <summary>
        /// Only stores the callback; it runs when InvokeConfigure is called, not here.
        /// </summary>
        public void Configure(Action<IAssistantService> configFun)
        {
            _configFun = configFun;
        }

        /// <summary>
        /// 触发后台服务配置
        /// </summary>
        public void InvokeConfigure()
        {
            try
            {
                _configFun?.Invoke(this);
            }
            catch (Exception ex)
            {
                // Configuration errors are logged and swallowed, so a failing callback does not
                // reach the caller.
                FyLogContext.Write(ex.Message);
            }
        }

        /// <summary>
        /// Keyed by the client guid text from the hello; every access locks the dictionary itself
        /// because the accept, read and GC code runs on different threads.
        /// </summary>
        internal Dictionary<string, SimClient> clients = new Dictionary<string, SimClient>();
        /// <summary>
        /// Tells the accept loop that the pending BeginAccept has completed, so the next one can be
        /// posted.
        /// </summary>
        private ManualResetEvent _allDone = new ManualResetEvent(false);
        #endregion

        #region Properties

        /// <summary>
        /// 客户端连接时触发
        /// </summary>
        public Action<SimClient> OnAccept { get; set; }

        /// <summary>
        /// 数据接收时触发
        /// </summary>
        public Action<SimClient, FrameInfo> OnReceive { get; set; }

        /// <summary>
        /// 触发异常时调用
        /// </summary>
        public Action<Exception, SimClient> OnException { get; set; }

        /// <summary>
        /// 触发GC时调用
        /// </summary>
        public Action<SimClient> OnConnectionGC { get; set; }

        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; set; } = 20000;

        /// <summary>
        /// 主机IP地址
        /// </summary>
        public IPAddress IpAddress { get; set; } = IPAddress.Any;

        internal Socket listener { get; set; }


        #endregion

        #region Start
        
        /// <summary>
        /// 启动监听
        /// </summary>
        public void Execute(IAssistantServiceContext assistantServiceContext, IAssistantService service)
        {
            try
            {
                // Binding and listening happen inside the task, so Execute returns at once, and a
                // bind failure surfaces through the continuation below rather than the outer
                // catch.
                Task t = new Task(() =>
                  {
                      IPEndPoint localEnd = new IPEndPoint(IpAddress, Port);
                      listener = new Socket(IpAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                      listener.Bind(localEnd);
                      listener.Listen(int.MaxValue);

                      while (true)
                      {
                          // Reset before each BeginAccept and waited on until MyAcceptCallback
                          // sets it, so exactly one accept is outstanding and the loop does not
                          // spin.
                          _allDone.Reset();
                          listener.BeginAccept(MyAcceptCallback, listener);
                          _allDone.WaitOne();
                      }
                  });
                t.Start();
                // Reports only a faulted listener task, passing its first inner exception and no
                // client.
                t.ContinueWith(task => OnException?.Invoke(task.Exception.InnerException, null), TaskContinuationOptions.OnlyOnFaulted);

                // The GC loop runs independently of the listener and starts even if binding fails.
                Task t1 = new Task(() =>
                {
                    ConnectionGC();
                });
                t1.Start();
            }
            catch (Exception ex)
            {
                OnException?.Invoke(ex, null);
            }
        }

        /// <summary>
        /// 接入
        /// </summary>
        /// <param name="ar"></param>
        private void MyAcceptCallback(IAsyncResult ar)
        {
            SimStateObjectBase stateObject = null;
            try
            {
                // Set first, so the accept loop posts the next BeginAccept even when EndAccept
                // below throws.
                _allDone.Set();
                this.listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);
                // Each connection gets its own buffer and byte list; the read callbacks carry this
                // state object, not a SimClient.
                stateObject = new SimStateObjectBase();
                stateObject.workSocket = handler;
                handler.BeginReceive(stateObject.buffer, 0, SimStateObjectBase.BufferSize, SocketFlags.None, MyReadCallback, stateObject);
            }
            catch (Exception ex)
            {
                OnException?.Invoke(ex, null);
            }
        }

        /// <summary>
        /// 读取处理
        /// </summary>
        /// <param name="ar"></param>
        private void MyReadCallback(IAsyncResult ar)
        {
            SimClient simClient = null;
            try
            {
                var stateObject = (SimStateObjectBase)ar.AsyncState;
                // Refreshed before EndReceive, so ConnectionGC counts any completed read,
                // including a close, as activity.
                stateObject.lastReceivedTime = DateTime.Now;

                int bytesRead = stateObject.workSocket.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // helloFlag is false on a new socket, so its first read is always handled as a
                    // hello.
                    if (!stateObject.helloFlag)
                    {
                        HandlerBase handlerBase = null;
                        HelloInfo helloInfo = new HelloInfo();
                        // The version comes from the last byte received; an unknown version leaves
                        // handlerBase null, so no reply is sent and the socket is closed below.
                        bool valResult = HandlerBase.ValidateHello(ref stateObject.buffer, bytesRead, ref helloInfo, ref handlerBase);
                        if (handlerBase != null)
                        {
                            // The reply is sent for both outcomes, with valResult telling the
                            // client whether its hello matched.
                            byte[] bytes = handlerBase.GenHelloSCPackage(ref stateObject.buffer, valResult);
                            stateObject.workSocket.Send(bytes);

                            if (valResult)
                            {
                                // Stored on the state object so later reads can find their
                                // SimClient by guid.
                                stateObject.ID = helloInfo.Guid;
                                lock (clients)
                                {
                                    if (clients.ContainsKey(helloInfo.Guid))
                                    {
                                        simClient = clients[helloInfo.Guid];
                                        if (simClient.SimStateObject != null)
                                        {
                                            // A reconnecting guid replaces the old socket: the old
                                            // one is disposed and the same SimClient takes the new
                                            // state object, without raising OnAccept again.
                                            simClient.SimStateObject.Dispose();
                                        }
                                        simClient.SimStateObject = stateObject;
                                        simClient.SimSocketInfo.Version = helloInfo.Version;
                                        simClient.SimSocketInfo.RemoteEndPoint =
                                            (IPEndPoint)stateObject.workSocket.RemoteEndPoint;
                                        stateObject.helloFlag = true;
                                    }
                                    else
                                    {
                                        simClient = new SimClient();
                                        simClient.IsConnect = true;
                                        simClient.SimStateObject = stateObject;
                                        simClient.SimSocketInfo.Version = helloInfo.Version;
                                        simClient.SimSocketInfo.ID = helloInfo.Guid;
                                        simClient.SimSocketInfo.RemoteEndPoint =
                                            (IPEndPoint)stateObject.workSocket.RemoteEndPoint;
                                        stateObject.helloFlag = true;
                                        // OnAccept runs while clients is locked and before the new
                                        // entry is added, so a lookup of this guid made inside the
                                        // handler finds nothing.
                                        OnAccept?.Invoke(simClient);
                                        clients.Add(helloInfo.Guid, simClient);
                                    }

                                    simClient.IsConnect = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        lock (clients)
                        {
                            // A client already removed by ConnectionGC gets no further processing;
                            // simClient stays null, so no new receive is posted for this socket.
                            if (!clients.ContainsKey(stateObject.ID)) return;
                            simClient = clients[stateObject.ID];
                        }
                        // The handler is chosen from the version stored at hello time, and a new
                        // instance is created for each read.
                        HandlerBase handlerBase = HandlerManager.GetHandlerByVersion(simClient.SimSocketInfo.Version);
                        if (handlerBase != null)
                        {
                            // DepackFrame works on the bytes just read into this state object; a
                            // null result means there is nothing to dispatch.
                            List<FrameInfo> frames = handlerBase.DepackFrame(stateObject, bytesRead);

                            if (frames != null)
                            {
                                foreach (var item in frames)
                                {
                                    if (item.PackType == HandlerBase.EPackTypes.Normal)
                                    {
                                        OnReceive?.Invoke(simClient, item);
                                    }
                                    else if (item.PackType == HandlerBase.EPackTypes.Ping)
                                    {
                                        // A ping marks the client connected and is answered with a
                                        // pong; if the pong fails to send, the client is marked
                                        // disconnected and the remaining frames are still
                                        // processed.
                                        try
                                        {
                                            simClient.IsConnect = true;
                                            simClient.SendPong();
                                        }
                                        catch
                                        {
                                            simClient.IsConnect = false;
                                        }

                                    }
                                }
                            }
                        }

                    }
                }
                //握手未成功（无效Hello或对端在握手前关闭）则关闭连接
                if (!stateObject.helloFlag)
                {
                    // Covers a rejected hello, an unknown version and a socket that closed before
                    // the handshake; simClient is null in each of these, so the finally block
                    // posts no further receive.
                    stateObject.workSocket.Dispose();
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(ex, simClient);
            }
            finally
            {
                // The next receive uses simClient.SimStateObject, which after a reconnect holds
                // the newest socket; a handshaken socket that reads zero bytes leaves simClient
                // null and is left for ConnectionGC.
                if (simClient != null && simClient.SimStateObject.workSocket.Connected)
                {
                    simClient.SimStateObject.workSocket.BeginReceive(simClient.SimStateObject.buffer, 0,
                                                                     SimStateObjectBase.BufferSize,
                                                                     SocketFlags.None, MyReadCallback,
                                                                     simClient.SimStateObject);
                }
            }
        }

        /// <summary>
        /// 通过id获取simClient
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SimClient GetSimclientByID(string id)
        {
            SimClient simClient = null;
            try
            {
                lock (clients)
                {
                    // Returns null for an unknown id, including one already removed by
                    // ConnectionGC.
                    if (clients.ContainsKey(id))
                    {
                        simClient = clients[id];
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
            return simClient;
        }


        #endregion

        #region 无效连接线程GC
        private void ConnectionGC()
        {
            while (true)
            {
                // Checks once a minute, so a silent client is removed between two and three
                // minutes after its last read.
                Thread.Sleep(60000);
                try
                {
                    DateTime now = DateTime.Now;
                    List<string> listRemove = new List<string>();
                    lock (clients)
                    {
                        foreach (var id in clients.Keys)
                        {
                            var item = clients[id];
                            TimeSpan span = now - item.SimStateObject.lastReceivedTime;

                            // Minutes is the minutes component of the span: 2 min 30 s gives 2 and
                            // is removed, while 1 min 59 s gives 1 and is kept.
                            if (span.Minutes >= 2)
                            {
                                listRemove.Add(id);
                                // Disposing the SimClient closes its current socket;
                                // OnConnectionGC then runs while clients is still locked.
                                item.Dispose();
                                OnConnectionGC?.Invoke(item);
                            }
                        }
                    }

                    // Keys are collected first and removed after the enumeration because a
                    // Dictionary cannot be modified while its keys are being enumerated.
                    if (listRemove.Count > 0)
                    {
                        lock (clients)
                        {
                            foreach (var removeID in listRemove)
                            {
                                clients.Remove(removeID);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop carries on at the next minute.
                    FyLogContext.Write(ex.Message);
                }

            }
        }

        #endregion
    }
}
