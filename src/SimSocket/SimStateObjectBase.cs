using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace JalsaTor.Net.SimSocket
{

    /// <summary>
    /// 数据单元
    /// </summary>
    internal class SimStateObjectBase
    {
        /// <summary>
        /// 数据接收用到的Socket
        /// </summary>
        internal Socket workSocket { get; set; }

        /// <summary>
        /// 销毁
        /// </summary>
        internal void Dispose()
        {
            // Disposal errors are swallowed, so the server can replace a state object on reconnect
            // without failing the read. The socket may be null for a state object that was never
            // connected.
            try
            {
                if (this.workSocket != null)
                {
                    workSocket.Dispose();
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Hello信息
        /// </summary>
        internal bool helloFlag;

        /// <summary>
        /// GUID（SimSocket 唯一ID）
        /// </summary>
        internal string ID { get; set; }

        /// <summary>
        /// 缓冲
        /// </summary>
        internal byte[] buffer = new byte[BufferSize];

        /// <summary>
        /// 将buffer中的数据获取进行拼接（流模式）
        /// </summary>
        internal List<byte> stream = new List<byte>();

        /// <summary>
        /// 数据buffer大小
        /// </summary>
        internal const int BufferSize = 4096;

        /// <summary>
        /// 最后一次接收时间
        /// </summary>
        internal DateTime lastReceivedTime { get; set; } = DateTime.Now;
    }
}
