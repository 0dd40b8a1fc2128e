/*
 * Runs a TCP listener as a background service. Configure stores a delegate that InvokeConfigure
 * later calls with this instance to apply the fluent setters. Execute then binds, listens and
 * starts accepting without blocking. Each accepted socket gets a state object and an asynchronous
 * receive loop that copies every chunk read and hands it to the receive callback before issuing
 * the next read. Failures go to the exception callback together with the socket involved, or null
 * when listening itself failed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using JalsaTor.AssistantServices;
using JalsaTor.Net.FyNetConnection.Src;

namespace JalsaTor.Net.FyNetConnection
{
    /// <summary>
    /// 分包模式
    /// </summary>
    public enum SubPackageMode
    {
        /// <summary>
        /// 不分包，数据按接收原样交出
        /// </summary>
        None
    }

    /// <summary>
    /// 协议类型
    /// </summary>
    public enum ProtocalTypes
    {
    }

    /// <summary>
    /// Tcp服务端
    /// </summary>
    public class FyServer : IAssistantService
    {
        #region 私有成员
        private Action<IAssistantService> _configFun;
        /// <summary>
        /// The defaults are all interfaces and port 0, which lets the OS pick a port. Both are read
        /// only when Execute binds, so setters must run before it.
        /// </summary>
        private IPAddress _ipAddress = IPAddress.Any;
        private int _port;
        /// <summary>
        /// Sets the buffer size of the default state object and thus the largest chunk per read. A
        /// state object from the accept callback brings its own buffer.
        /// </summary>
        private int _receiveBufferSize = 1024;
        private SubPackageMode _subPackageMode = SubPackageMode.None;
        private Action<Exception, Socket> _exceptionCallback;
        private Action<FyServer, StateObjectBase, byte[]> _receiveCallback;
        private OnAcceptHandler _acceptCallback;
        private Socket _listener;
        #endregion

        #region 配置
        /// <summary>
        /// 设置后台服务配置方法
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
            _configFun?.Invoke(this);
        }

        /// <summary>
        /// 设置监听IP
        /// </summary>
        public FyServer SetIpAddress(IPAddress ipAddress)
        {
            _ipAddress = ipAddress;
            return this;
        }

        /// <summary>
        /// 设置监听端口
        /// </summary>
        public FyServer SetPort(int port)
        {
            _port = port;
            return this;
        }

        /// <summary>
        /// 设置接收缓冲大小
        /// </summary>
        public FyServer SetReceiveBufferSize(int size)
        {
            _receiveBufferSize = size;
            return this;
        }

        /// <summary>
        /// 设置分包模式
        /// </summary>
        public FyServer SetSubPackageMode(SubPackageMode mode)
        {
            _subPackageMode = mode;
            return this;
        }

        /// <summary>
        /// 设置异常回调
        /// </summary>
        public FyServer SetExceptionCallback(Action<Exception, Socket> callback)
        {
            _exceptionCallback = callback;
            return this;
        }

        /// <summary>
        /// 设置接收数据回调
        /// </summary>
        public FyServer SetReceiveCallback(Action<FyServer, StateObjectBase, byte[]> callback)
        {
            _receiveCallback = callback;
            return this;
        }

        /// <summary>
        /// 设置接入回调，由其创建连接的状态对象
        /// </summary>
        public FyServer SetAcceptCallback(OnAcceptHandler callback)
        {
            _acceptCallback = callback;
            return this;
        }
        #endregion

        #region 服务
        /// <summary>
        /// 开始监听，不阻塞调用者
        /// </summary>
        public void Execute(IAssistantServiceContext assistantServiceContext, IAssistantService service)
        {
            try
            {
                _listener = new Socket(_ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _listener.Bind(new IPEndPoint(_ipAddress, _port));
                _listener.Listen(100);
                _listener.BeginAccept(AcceptCallback, null);
            }
            catch (Exception ex)
            {
                _exceptionCallback?.Invoke(ex, null);
            }
        }

        /// <summary>
        /// 接入
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            Socket socket = null;
            try
            {
                // The next accept is posted before this connection is set up, so a failure below
                // does not stop accepting. A failing EndAccept, though, leaves no accept pending.
                socket = _listener.EndAccept(ar);
                _listener.BeginAccept(AcceptCallback, null);
                // A null result from the accept callback, or no callback at all, falls back to a
                // default state object with a GUID.
                var stateObject = _acceptCallback?.Invoke(this, socket) ?? new StateObjectBase(_receiveBufferSize, true);
                stateObject.WorkSocket = socket;
                socket.BeginReceive(stateObject.Buffer, 0, stateObject.Buffer.Length, SocketFlags.None, ReceiveCallback, stateObject);
            }
            catch (Exception ex)
            {
                _exceptionCallback?.Invoke(ex, socket);
            }
        }

        /// <summary>
        /// 接收，每次收到的数据原样交给接收回调
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            var stateObject = (StateObjectBase)ar.AsyncState;
            try
            {
                int bytesRead = stateObject.WorkSocket.EndReceive(ar);
                // A zero-byte read means the peer closed its side. The socket is disposed and the
                // loop ends without calling any callback.
                if (bytesRead <= 0)
                {
                    stateObject.WorkSocket.Dispose();
                    return;
                }
                // The shared buffer is refilled by the next read, so the callback gets its own
                // copy of exactly bytesRead bytes. For example, 5 bytes received into a 1024-byte
                // buffer give a 5-byte array.
                var data = new byte[bytesRead];
                Array.Copy(stateObject.Buffer, data, bytesRead);
                _receiveCallback?.Invoke(this, stateObject, data);
                // The next read is posted only after the receive callback returns. So callbacks
                // for one connection never overlap, and a slow callback delays that connection's
                // reads.
                stateObject.WorkSocket.BeginReceive(stateObject.Buffer, 0, stateObject.Buffer.Length, SocketFlags.None, ReceiveCallback, stateObject);
            }
            catch (Exception ex)
            {
                // After an exception no further read is posted for this connection. The socket is
                // passed on, not disposed here.
                _exceptionCallback?.Invoke(ex, stateObject.WorkSocket);
            }
        }
        #endregion

        #region 代理
        /// <summary>
        /// 接入回调，返回该连接的状态对象
        /// </summary>
        /// <param name="fyServer"></param>
        /// <param name="socket"></param>
        /// <returns></returns>
        public delegate StateObjectBase OnAcceptHandler(FyServer fyServer, Socket socket);
        #endregion
    }
}
