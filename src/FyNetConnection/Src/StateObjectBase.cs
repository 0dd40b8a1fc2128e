using System;
using System.Net.Sockets;

namespace JalsaTor.Net.FyNetConnection.Src
{
    /// <summary>
    /// Tcp连接状态对象
    /// </summary>
    public class StateObjectBase
    {
        #region 公共属性
        /// <summary>
        /// 连接的Socket
        /// </summary>
        public Socket WorkSocket { get; set; }

        /// <summary>
        /// 接收缓冲
        /// </summary>
        public byte[] Buffer { get; }

        /// <summary>
        /// 唯一标识，genGUID为false时为null
        /// </summary>
        public string ID { get; }
        #endregion

        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="bufferSize">接收缓冲大小</param>
        /// <param name="genGUID">是否生成唯一标识</param>
        public StateObjectBase(int bufferSize, bool genGUID)
        {
            Buffer = new byte[bufferSize];
            if (genGUID)
            {
                ID = Guid.NewGuid().ToString("N");
            }
        }
        #endregion
    }
}
