namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// One file block handed to OnBeginReceiveFile and OnEndReceiveFile. Position and BlockLength
    /// describe that block, and FileName is the sender's short name.
    /// </summary>
    public class FileRequest
    {
        /// <summary>
        /// 提交文件的请求
        /// </summary>
        public LSTPConnection LSTPConnection { get; internal set; }

        /// <summary>
        /// 文件总长度
        /// </summary>
        public long TotalLength { get; internal set; }

        /// <summary>
        /// 当前传输到的位置
        /// </summary>
        public long Position { get; internal set; }

        /// <summary>
        /// 块文件大小
        /// </summary>
        public int BlockLength { get; internal set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; internal set; }

        /// <summary>
        /// 标记
        /// </summary>
        public string Tag { get; internal set; }
    }
}
