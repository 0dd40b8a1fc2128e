using JalsaTor.Net.SimSocket.Protocals;

namespace JalsaTor.Net.SimSocket
{
    /// <summary>
    /// 帧
    /// </summary>
    public class FrameInfo
    {
        /// <summary>
        /// 是否结束
        /// </summary>
        public bool IsFinished { get; set; }

        /// <summary>
        /// 数据帧
        /// </summary>
        public byte[] Frame { get; set; }

        /// <summary>
        /// 数据包类型
        /// </summary>
        internal HandlerBase.EPackTypes PackType { get; set; } = HandlerBase.EPackTypes.Reserved;
    }
}
