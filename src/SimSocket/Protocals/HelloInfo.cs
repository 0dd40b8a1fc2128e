namespace JalsaTor.Net.SimSocket.Protocals
{
    /// <summary>
    /// hello信息
    /// </summary>
    internal class HelloInfo
    {
        /// <summary>
        /// 客户端GUID
        /// </summary>
        internal string Guid { get; set; }

        /// <summary>
        /// 协议版本
        /// </summary>
        internal ushort Version { get; set; }
    }
}
