/*
 * Builds the route table from this application's controllers and then opens an LSTPConnection to
 * the given address. It passes OnRequest so that requests arriving over the connection run local
 * controller methods. Routes are built first, so the table exists before any request can arrive.
 */
using System;
using System.Net;

namespace JalsaTor.Net.LSTP.MC
{
    /// <summary>
    /// 客户端
    /// </summary>
    public class LSTPMCClient : LSTPMCBase
    {
        #region 公共属性
        /// <summary>
        /// Lstp连接对象
        /// </summary>
        public LSTPConnection LSTPConnection { get; private set; }
        #endregion
        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public LSTPMCClient(IPAddress ip, int port)
        {
            try
            {
                IP = ip;
                Port = port;
                //初始化控制器
                GetControllers();
                LSTPConnection = new LSTPConnection(ip, port, OnRequest);
            }
            catch (Exception)
            {
                throw;
            }

        }
        #endregion
    }
}
