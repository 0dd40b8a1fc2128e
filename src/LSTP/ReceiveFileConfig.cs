namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// 接收文件参数
    /// </summary>
    public class ReceiveFileConfig
    {
        /// <summary>
        /// 文件存储文件夹
        /// </summary>
        public string Path { get; set; }

   
        /// <summary>
        /// 目标文件名，如果为空，则使用客户端的文件名
        /// </summary>
        public string DestName { get; set; }
    }
}
