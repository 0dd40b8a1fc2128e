/*
 * Builds the route table from this application's controllers, then creates an LSTPListener on the
 * given address and starts listening with OnRequest as the request handler. The route table is
 * built before Listen, so the first request already finds it.
 */
using System;
using System.Net;

namespace JalsaTor.Net.LSTP.MC
{
    /// <summary>
    /// 服务端
    /// </summary>
    public class LSTPMCServer : LSTPMCBase
    {
        #region 公共属性
        /// <summary>
        /// Lstp监听
        /// </summary>
        public LSTPListener LSTPListener { get; private set; }
        #endregion
        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        public LSTPMCServer(IPAddress ip, int port)
        {
            try
            {
                IP = ip;
                Port = port;
                GetControllers();
                LSTPListener = new LSTPListener(ip, port);               
                LSTPListener.Listen(null, OnRequest);

            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
