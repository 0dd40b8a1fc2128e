using System;
using System.Net;

namespace JalsaTor.Net.SimSocket
{
    /// <summary>
    /// 客户端连接信息
    /// </summary>
    public class SimSocketInfo
    {
        /// <summary>
        /// 远程IP地址
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// SimSocket唯一ID GUID
        /// </summary>
        public string ID { get; internal set; }

        /// <summary>
        /// 协议版本
        /// </summary>
        public ushort Version { get; internal set; }

        /// <summary>
        /// id 
        /// </summary>
        internal Guid guid { get; } = Guid.NewGuid();
    }
}
