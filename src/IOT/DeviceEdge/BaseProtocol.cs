using JalsaTor.Net.FyNetConnection;
using JalsaTor.Net.IOT.DeviceEdge.Communication;
using System.Net.Sockets;

namespace JalsaTor.Net.IOT.DeviceEdge
{
    /// <summary>
    /// 协议
    /// </summary>
    public class BaseProtocol
    {
        #region 公共属性
        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 协议类型
        /// </summary>
        public ProtocalTypes ProtocalType { get; protected set; }

        /// <summary>
        /// 是否长连接
        /// </summary>
        public bool IsLongConnection { get; set; }


        /// <summary>
        /// 子包模式
        /// </summary>
        public SubPackageMode SubPackageMode { get; set; }
        /// <summary>
        /// Accpet回调事件
        /// </summary>
        public event FyServer.OnAcceptHandler OnAcceptCallback;
        /// <summary>
        /// 过滤器
        /// </summary>
        public FilterHandler FilterFunc { get; set; }
        #endregion
        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        public BaseProtocol(int port)
        {
            Port = port;
        }
        #endregion
        #region 虚方法
        /// <summary>
        /// 准备接受连接
        /// </summary>
        /// <param name="fyServer"></param>
        /// <param name="socket"></param>
        /// <returns></returns>
        internal virtual IOTStateObject AcceptCallback(FyServer fyServer, Socket socket)
        {
            if (OnAcceptCallback != null)
            {
                return (IOTStateObject)OnAcceptCallback(fyServer, socket);
            }
            return new IOTStateObject(1024, true) { };
        }

        internal virtual IOTStateObject FindIOTStateObjectByGatewaySN(string gatewaySN)
        {
            return null;
        }
        internal virtual IOTStateObject FindIOTStateObjectBySN(string sn)
        {
            return null;
        }
        #endregion
        #region 公共代理
        /// <summary>
        /// 过滤器
        /// </summary>
        /// <param name="iOTStateObject"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public delegate bool FilterHandler(IOTStateObject iOTStateObject, byte[] data);
        #endregion
    }
}
