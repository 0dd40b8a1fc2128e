using System;

namespace JalsaTor.Net.LSTP
{
    /// <summary>   
    /// 请求信息
    /// </summary>
    internal class RequestInfo
    {
        #region 公共属性

        /// <summary>
        /// 回调方法
        /// </summary>
        internal Action<LSTPResponse> Callback { get; set; }

        /// <summary>
        /// 请求时间
        /// </summary>
        internal DateTime RequestTime { get; set; } = DateTime.Now;
        #endregion
    }
    /// <summary>
    /// 大文件请求信息
    /// </summary>
    internal class FileRequestInfo
    {
        #region 公共属性
        /// <summary>
        /// 文件完整路径
        /// </summary>
        internal string FullName { get; set; }
        /// <summary>
        /// 文件短路径
        /// </summary>
        internal string ShortName { get; set; }
        /// <summary>
        /// 回调方法
        /// </summary>
        internal Action Callback { get; set; }
        /// <summary>
        /// 错误计数
        /// </summary>
        internal int ErrorCount { get; set; }
        /// <summary>
        /// 请求时间，每收到一块的回复时刷新
        /// </summary>
        internal DateTime RequestTime { get; set; } = DateTime.Now;
        #endregion
    }
}
