/*
 * Holds one listening port's settings (port, sub-package mode, receive filter, optional accept
 * hook), which IOTService copies into a FyServer. It also records every IOTStateObject created
 * when a connection is accepted, so that later code can find a connection by gateway SN or by
 * child-device SN. All access to the recorded list goes through a lock, so accepts and lookups on
 * different threads do not interleave.
 */
using JalsaTor.Net.FyNetConnection;
using JalsaTor.Net.IOT.DeviceEdge.Communication;
using System;
using System.Collections.Generic;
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
        /// Accept回调事件
        /// </summary>
        public event FyServer.OnAcceptHandler OnAcceptCallback;
        /// <summary>
        /// 过滤器
        /// </summary>
        public FilterHandler FilterFunc { get; set; }
        #endregion
        #region 私有成员
        /// <summary>
        /// 已接入的状态对象
        /// </summary>
        private readonly List<IOTStateObject> _stateObjects = new List<IOTStateObject>();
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
            // When OnAcceptCallback is set, its result is cast to IOTStateObject, and a value of
            // another type throws InvalidCastException. Otherwise a default state object with a
            // 1024-byte buffer is created.
            var stateObject = OnAcceptCallback != null ? (IOTStateObject)OnAcceptCallback(fyServer, socket) : new IOTStateObject(1024, true);
            // Every accepted connection is appended and nothing in this class removes entries, so
            // searches scan all connections accepted so far.
            lock (_stateObjects)
            {
                _stateObjects.Add(stateObject);
            }
            return stateObject;
        }

        internal virtual IOTStateObject FindIOTStateObjectByGatewaySN(string gatewaySN)
        {
            // Uses ordinal string equality, so a null gatewaySN matches the newest connection
            // whose GatewaySN is still null.
            return FindLast(o => o.GatewaySN == gatewaySN);
        }
        internal virtual IOTStateObject FindIOTStateObjectBySN(string sn)
        {
            // Connections whose SNs list was never assigned are skipped instead of throwing.
            return FindLast(o => o.SNs != null && o.SNs.Contains(sn));
        }

        /// <summary>
        /// 查找最后接入的符合条件的状态对象（重连后为新连接）
        /// </summary>
        /// <param name="match"></param>
        /// <returns></returns>
        private IOTStateObject FindLast(Predicate<IOTStateObject> match)
        {
            lock (_stateObjects)
            {
                return _stateObjects.FindLast(match);
            }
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
