/*
 * Connects to a server over TCP and runs a hello handshake through the version-1 protocol handler.
 * It then keeps an asynchronous receive loop that raises OnReceive for normal frames and marks the
 * link alive on pong frames. Two background loops start on the first successful connect and share
 * lastReceivedTime and IsConnect. One sends a ping after 30 seconds without incoming data; the
 * other declares the link down after 50 seconds, raises OnDisConnect once per outage and, if
 * IsAutoReconnect is set, retries Connect every second. Outgoing payloads are framed by the
 * handler's PackFrame. The server also builds instances for accepted connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalsaTor.Net.SimSocket.Protocals;

namespace JalsaTor.Net.SimSocket
{
    /// <summary>
    /// 客户端
    /// </summary>
    public class SimClient : IDisposable
    {
        #region Ctor

        /// <summary>
        /// Used for server-side connections: only the protocol handler is prepared here, because
        /// the accepting server fills SimSocketInfo and SimStateObject after the hello.
        /// </summary>
        internal SimClient()
        {
            // Field initializers run before the constructor body, so _version is already 1 here
            // and GetHandlerByVersion returns a handler rather than null.
            _handlerBase = HandlerManager.GetHandlerByVersion(_version);
        }

        /// <summary>
        /// client连接
        /// </summary>
        /// <param name="remoteIp">连接的远端的IP</param>
        /// <param name="remotePort">连接的远端的端口</param>
        public SimClient(IPAddress remoteIp, int remotePort)
        {
            try
            {
                _handlerBase = HandlerManager.GetHandlerByVersion(_version);
                // A fresh SimSocketInfo replaces the one from the property initializer; its guid
                // is generated at construction and is sent in every hello this instance makes,
                // including reconnects.
                SimSocketInfo = new SimSocketInfo();
                // ConvertGUID writes each of the 16 guid bytes as two uppercase hex digits, giving
                // a 32-character ID.
                SimSocketInfo.ID = HandlerBase.ConvertGUID(SimSocketInfo.guid.ToByteArray());
                // Only the endpoint is stored; no connection is attempted until Connect is called.
                this.SimSocketInfo.RemoteEndPoint = new IPEndPoint(remoteIp, remotePort);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 连接处理
        /// </summary>
        public void Connect()
        {
            try
            {
                try
                {
                    // Any previous socket is disposed first so that a reconnect does not keep the
                    // old connection open; errors from that disposal are ignored.
                    if (SimStateObject.workSocket != null)
                    {
                        SimStateObject.workSocket.Dispose();
                    }
                }
                catch
                {

                }
                // The address family is taken from the remote address, so both IPv4 and IPv6
                // endpoints get a matching socket.
                SimStateObject.workSocket = new Socket(this.SimSocketInfo.RemoteEndPoint.Address.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                SimStateObject.workSocket.Connect(this.SimSocketInfo.RemoteEndPoint);


                //发送Hello消息
                byte[] buffer = _handlerBase.GenHelloCSPackage(SimSocketInfo.guid.ToByteArray(), _version);
                // The hello carries this client's guid bytes and protocol version and is sent
                // synchronously, so Connect blocks until the socket accepts it.
                SimStateObject.workSocket.Send(buffer);

                //接收回复消息
                byte[] readBuff = new byte[1024];
                // The 15-second timeout applies to the blocking Receive below and stays set on the
                // socket afterwards; a silent server makes Receive throw, and that exception is
                // routed to OnException.
                SimStateObject.workSocket.ReceiveTimeout = 15000;
                // At most 3 bytes of the reply are read here, into the start of the 1024-byte
                // buffer.
                int bytesRead = SimStateObject.workSocket.Receive(readBuff, 3, SocketFlags.None);
                // Zero bytes means the server closed the connection; Connect then returns without
                // marking the client connected or raising any event.
                if (bytesRead > 0)
                {
                    if (!_handlerBase.ValidateHelloReply(ref readBuff, bytesRead))
                    {
                        throw new Exception("connection failure~");
                    }
                    // Clearing _isConnecting re-arms the single OnDisConnect notification in
                    // CheckConnection for the next outage.
                    this.IsConnect = true;
                    _isConnecting = false;

                    // The null checks start each background loop only once per instance;
                    // reconnects reuse the running loops, which read SimStateObject on every tick
                    // and so see the new socket.
                    if (_taskPing == null)
                    {

                        this._taskPing = new Task(() =>
                        {
                            PingTask();
                        });
                        _taskPing.Start();
                    }

                    if (_taskCheck == null)
                    {

                        this._taskCheck = new Task(() =>
                        {
                            CheckConnection();
                        });
                        _taskCheck.Start();
                    }

                    // OnConnect fires on every successful handshake, including automatic
                    // reconnects.
                    OnConnect?.Invoke(this);
                    // Starts the receive loop; MyReceiveCallback posts the next BeginReceive
                    // itself, so only one receive is pending at a time.
                    SimStateObject.workSocket.BeginReceive(SimStateObject.buffer, 0, SimStateObjectBase.BufferSize,
                                                           SocketFlags.None,
                                                           new AsyncCallback(MyReceiveCallback), SimStateObject);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a refused connection, a timeout or a rejected hello, is
                // reported through OnException rather than thrown, and IsConnect keeps whatever
                // value it had.
                OnException?.Invoke(ex, this);
            }

        }

        /// <summary>
        /// 接收数据时异步回调
        /// </summary>
        /// <param name="ar"></param>
        private void MyReceiveCallback(IAsyncResult ar)
        {
            try
            {
                var stateObject = (SimStateObjectBase)ar.AsyncState;
                // The timestamp is refreshed before EndReceive, so even a read that reports a
                // closed connection or throws counts as activity for the ping and check loops.
                stateObject.lastReceivedTime = DateTime.Now;
                var bytesRead = SimStateObject.workSocket.EndReceive(ar);

                List<FrameInfo> frames = null;
                // When the server closes the connection, no further receive is posted; the loop
                // stops and CheckConnection notices the silence after 50 seconds.
                if (bytesRead > 0)
                {
                    // The handler turns the bytes just read into frames; a null result is skipped,
                    // and returned frames are handled in order.
                    frames = _handlerBase.DepackFrame(stateObject, bytesRead);
                    if (frames != null)
                    {
                        foreach (var item in frames)
                        {
                            // Only Normal frames reach OnReceive; a Pong only re-marks the link as
                            // connected, and other types are dropped.
                            if (item.PackType == HandlerBase.EPackTypes.Normal)
                            {
                                OnReceive?.Invoke(this, item);
                            }
                            else if (item.PackType == HandlerBase.EPackTypes.Pong)
                            {
                                this.IsConnect = true;
                            }
                        }
                    }

                    //继续接收
                    SimStateObject.workSocket.BeginReceive(SimStateObject.buffer, 0, SimStateObjectBase.BufferSize,
                                                           SocketFlags.None,
                                                           new AsyncCallback(MyReceiveCallback), SimStateObject);
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke(ex, this);
            }

        }

        /// <summary>
        /// ping任务
        /// </summary>
        private void PingTask()
        {
            // _disposed is volatile, so a Dispose call on another thread ends this loop within
            // about one second.
            while (!_disposed)
            {
                System.Threading.Thread.Sleep(1000);
                // Because lastReceivedTime changes only when data arrives, pings repeat every
                // second once the threshold is crossed: last data at t=0 gives pings at about
                // t=30, 31, 32 until a reply refreshes the timestamp.
                if ((DateTime.Now - SimStateObject.lastReceivedTime).TotalSeconds >= PingTime)
                {
                    SendPing();
                }
            }
        }


        /// <summary>
        /// 检测连接任务
        /// </summary>
        private void CheckConnection()
        {
            while (!_disposed)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    // PingTime + 20 gives 50 seconds of silence before the link is declared down,
                    // leaving about 20 seconds for replies to the pings that start at second 30.
                    if ((DateTime.Now - SimStateObject.lastReceivedTime).TotalSeconds > (PingTime + 20))
                    {
                        this.IsConnect = false;
                    }

                    if (!this.IsConnect && !_disposed)
                    {
                        //每次断开只通知一次，自动重连时每个周期重试直至连上
                        if (!_isConnecting)
                        {
                            _isConnecting = true;
                            // Resetting the timestamp delays new pings by another 30 seconds, but
                            // IsConnect stays false, so this block keeps running each second.
                            SimStateObject.lastReceivedTime = DateTime.Now;
                            OnDisConnect?.Invoke(this);
                        }
                        if (IsAutoReconnect)
                        {
                            // Connect reports its own failures through OnException, so an
                            // unreachable server raises an exception event on every retry; the
                            // surrounding catch only keeps this loop alive on other errors.
                            Connect();
                        }
                    }
                }
                catch
                {

                }
            }
        }


        #endregion
        #region Properties

        /// <summary>
        /// 连接状态改变时触发
        /// </summary>
        public Action<SimClient> OnConnect { get; set; }

        /// <summary>
        /// 发送数据后触发
        /// </summary>
        public Action<SimClient> OnSend { get; set; }

        /// <summary>
        /// 数据接受时触发
        /// </summary>
        public Action<SimClient, FrameInfo> OnReceive { get; set; }

        /// <summary>
        /// 触发异常时调用
        /// </summary>
        public Action<Exception, SimClient> OnException { get; set; }

        /// <summary>
        /// 断开连接时调用
        /// </summary>
        public Action<SimClient> OnDisConnect { get; set; }

        /// <summary>
        /// 连接标志
        /// </summary>
        public bool IsConnect { get; set; }

        /// <summary>
        /// SimSocket连接信息
        /// </summary>
        public SimSocketInfo SimSocketInfo { get; set; } = new SimSocketInfo();

        /// <summary>
        /// 是否自动重连
        /// </summary>
        public bool IsAutoReconnect { get; set; } = true;

        /// <summary>
        /// 心跳包发送间隔时间
        /// </summary>
        public int PingTime { get; } = 30;

        /// <summary>
        /// SimSocket数据单元
        /// </summary>
        internal SimStateObjectBase SimStateObject { get; set; } = new SimStateObjectBase();

        /// <summary>
        /// SimSocket客户端名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 自定义数据
        /// </summary>
        public object Tag { get; set; }

        #endregion
        #region Private

        /// <summary>
        /// Chosen from _version; the same handler builds hello, ping, pong and data frames and
        /// splits incoming data into frames.
        /// </summary>
        private HandlerBase _handlerBase;
        private ushort _version = 1;
        private Task _taskPing;
        private Task _taskCheck;
        /// <summary>
        /// True from the moment an outage is reported until a successful handshake in Connect; it
        /// suppresses repeated OnDisConnect calls.
        /// </summary>
        private bool _isConnecting;
        private volatile bool _disposed;

        #endregion

        #region SendData

        /// <summary>
        /// 发送心跳包
        /// </summary>
        public void SendPing()
        {
            try
            {
                // Failures are swallowed and only clear IsConnect, which leaves the outage to
                // CheckConnection instead of the caller.
                byte[] bytes = _handlerBase.GenPingPackage();
                SimStateObject.workSocket.Send(bytes);
            }
            catch (Exception)
            {
                this.IsConnect = false;
            }
        }


        /// <summary>
        /// 发送回应包
        /// </summary>
        public void SendPong()
        {
            try
            {
                byte[] bytes = _handlerBase.GenPongPackage();
                SimStateObject.workSocket.Send(bytes);
            }
            catch (Exception)
            {
                // Unlike SendPing, the failure is rethrown after the link is marked down; the
                // server's ping handling catches it.
                this.IsConnect = false;
                throw;
            }
        }


        /// <summary>
        /// 向外发送数据 默认异步发送
        /// </summary>
        /// <param name="bytes">被发送数据</param>
        /// <param name="isFinish">发送完成标识</param>
        /// <param name="isSync">是否为同步发送</param>
        public void Send(byte[] bytes, bool isFinish = true, bool isSync = false)
        {
            try
            {
                // The payload is wrapped with opcode Normal, and isFinish is passed to the handler
                // as the frame's finish flag.
                var buffer = _handlerBase.PackFrame(new PackInfo() { Data = bytes, OpCode = (byte)HandlerBase.EPackTypes.Normal, IsFinish = isFinish });
                if (isSync)
                {
                    this.SimStateObject.workSocket.Send(buffer);
                }
                else
                {
                    // The socket is passed as the async state so MySendCallback can complete the
                    // send; failures there reach OnException, not this caller.
                    this.SimStateObject.workSocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, MySendCallback, this.SimStateObject.workSocket);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 向外发送数据 默认异步发送
        /// </summary>
        /// <param name="bytes">被发送数据</param>
        /// <param name="isSync">是否为同步发送</param>
        public void Send(ref byte[] bytes, bool isSync = false)
        {
            try
            {
                var buffer = _handlerBase.PackFrame(ref bytes);
                if (isSync)
                {
                    this.SimStateObject.workSocket.Send(buffer);
                }
                else
                {
                    this.SimStateObject.workSocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, MySendCallback, this.SimStateObject.workSocket);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 向外发送数据 默认异步发送
        /// </summary>
        /// <param name="data">被发送数据</param>
        /// <param name="isSync">是否为同步发送</param>
        public void Send(List<byte> data, bool isSync = false)
        {
            try
            {
                var buffer = _handlerBase.PackFrame(data);
                if (isSync)
                {
                    this.SimStateObject.workSocket.Send(buffer);
                }
                else
                {
                    this.SimStateObject.workSocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, MySendCallback, this.SimStateObject.workSocket);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 向外发送数据 默认异步发送
        /// </summary>
        /// <param name="bytes">被发送数据</param>
        /// <param name="offset">起始位置</param>
        /// <param name="length">发送长度</param>
        /// <param name="isFinish">发送完成标识</param>
        /// <param name="isAsync">是否为同步发送</param>
        public void Send(byte[] bytes, int offset, int length, bool isFinish = true, bool isAsync = false)
        {
            try
            {
                // Copies the slice before framing: offset 2 with length 3 copies bytes[2],
                // bytes[3] and bytes[4]; a range past the array end throws
                // IndexOutOfRangeException.
                byte[] buffer = new byte[length];
                int index = 0;
                for (int i = offset; i < offset + length; i++)
                {
                    buffer[index++] = bytes[i];
                }
                // The last argument lands in the isSync position, so passing true here sends
                // synchronously.
                Send(buffer, isFinish, isAsync);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 异步发送完成回调，发送失败时触发异常回调
        /// </summary>
        /// <param name="ar"></param>
        private void MySendCallback(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch (Exception ex)
            {
                OnException?.Invoke(ex, this);
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// 销毁
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Setting the flag first lets both background loops stop on their next tick; they
                // are not waited for.
                _disposed = true;

                if (SimStateObject.workSocket != null)
                {
                    SimStateObject.workSocket.Dispose();
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
        #endregion
    }
}
