/*
 * Maps a protocol version to a handler: version 1 yields a new MsgHandlerV1 on every call, and any
 * other version yields null, which callers treat as unsupported.
 */
namespace JalsaTor.Net.SimSocket.Protocals
{
    /// <summary>
    /// 协议句柄管理
    /// </summary>
    internal class HandlerManager
    {
        /// <summary>
        /// 通过版本号获取相应的方法
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        internal static HandlerBase GetHandlerByVersion(ushort version)
        {
            HandlerBase result = null;
            if (version == 1)
            {
                result = new MsgHandlerV1();
            }
            return result;
        }
    }

}
