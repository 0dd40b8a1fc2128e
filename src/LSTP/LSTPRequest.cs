using JalsaTor.IO;

namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// 请求数据类
    /// </summary>
    public class LSTPRequest
    {
        /// <summary>
        /// 获取请求的连接及对象
        /// </summary>
        public LSTPConnection Connection { get; internal set; }

        /// <summary>
        /// 请求指定的ID
        /// </summary>
        public byte[] RequestId { get; internal set; }

        /// <summary>
        /// 请求路由地址
        /// </summary>
        public string Router { get; internal set; }
        /// <summary>
        /// 头数据
        /// </summary>
        public CSon Head { get; internal set; }
        /// <summary>
        /// 请求数据格式类型
        /// </summary>
        public CSon MediaType { get; internal set; }
        /// <summary>
        /// 请求主体数据
        /// </summary>
        public CSon Body { get; internal set; }
    }


    /// <summary>
    /// 响应数据类
    /// </summary>
    public class LSTPResponse
    {
        /// <summary>
        /// 请求指定的ID
        /// </summary>
        public byte[] RequestId { get; internal set; }
        /// <summary>
        /// 响应状态码
        /// </summary>
        public int? Status { get; internal set; }
        /// <summary>
        /// 响应错误信息
        /// </summary>
        public string Error { get; internal set; }
        /// <summary>
        /// 响应主体数据
        /// </summary>
        public CSon Body { get; internal set; }

    }
}
