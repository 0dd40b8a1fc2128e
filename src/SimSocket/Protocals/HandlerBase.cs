using System;
using System.Collections.Generic;
using System.Text;

namespace JalsaTor.Net.SimSocket.Protocals
{
    /// <summary>
    /// This is the base for per-version protocol handlers. The static ValidateHello picks the
    /// subclass from the version byte, and the subclass overrides do the framing.
    /// </summary>
    internal abstract class HandlerBase
    {
        /// <summary>
        /// Pack类型
        /// </summary>
        internal enum EPackTypes
        {
            /// <summary>
            /// Values run from 0 to 4. SimClient.Send sends Normal as opcode 0, and Reserved is the
            /// FrameInfo default, so a frame left untyped is ignored by both receive loops.
            /// </summary>
            Normal = 0,
            Ping,
            Pong,
            Close,
            Reserved
        }

        /// <summary>
        /// 产生向服务器发送Hello包
        /// </summary>
        /// <param name="byteGuid"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        internal abstract byte[] GenHelloCSPackage(byte[] byteGuid, ushort version);

        /// <summary>
        /// 验证向服务器发送的Hello包的合法性
        /// </summary>
        /// <param name="buffer">数据缓冲区</param>
        /// <param name="bytesRead">实际存储的字节数</param>
        /// <param name="helloInfo">分析后的Hello信息</param>
        /// <param name="handlerBase">对应版本的协议处理句柄</param>
        /// <returns></returns>
        internal static bool ValidateHello(ref byte[] buffer, int bytesRead, ref HelloInfo helloInfo, ref HandlerBase handlerBase)
        {
            bool result = false;
            try
            {
                // This returns before buffer[bytesRead - 1] could index -1.
                if (bytesRead <= 0) return false;

                // An instance supplied by the caller is filled in place, so the caller sees
                // Version even when validation fails.
                helloInfo = helloInfo == null ? new HelloInfo() : helloInfo;

                // The version is the last byte read, so it ranges from 0 to 255 despite the ushort
                // field. With 20 bytes read it comes from buffer[19].
                helloInfo.Version = buffer[bytesRead - 1];
                handlerBase = HandlerManager.GetHandlerByVersion(helloInfo.Version);
                // An unknown version returns false and leaves handlerBase null, and the server
                // then sends no reply at all.
                if (handlerBase == null) return result;
                result = handlerBase.ValidateHello(ref buffer, bytesRead, ref helloInfo);
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }


        /// <summary>
        /// 验证向服务器发送的Hello包的合法性（子类仅需实现此方法）
        /// </summary>
        /// <param name="buffer">数据缓冲区</param>
        /// <param name="bytesRead">实际存储的字节数</param>
        /// <param name="helloInfo">分析后的Hello信息</param>
        /// <returns></returns>
        internal abstract bool ValidateHello(ref byte[] buffer, int bytesRead, ref HelloInfo helloInfo);

        /// <summary>
        /// 产生向客户端发送的Hello包
        /// </summary>
        /// <param name="buffer">向客户端发送的数据将存放到此buffer</param>
        /// <param name="valResult">true表示match，false表示not match</param>
        /// <returns></returns>
        internal abstract byte[] GenHelloSCPackage(ref byte[] buffer, bool valResult);

        /// <summary>
        /// 验证客户端向服务器发送的Hello回复的合法性
        /// </summary>
        /// <param name="buffer">数据缓冲区</param>
        /// <param name="bytesRead">实际存储的字节数</param>
        /// <returns></returns>
        internal abstract bool ValidateHelloReply(ref byte[] buffer, int bytesRead);

        /// <summary>
        /// 获取数据并解包
        /// </summary>
        /// <param name="stateObjectBase"></param>
        /// <param name="bytesRead"></param>
        /// <returns></returns>
        internal abstract List<FrameInfo> DepackFrame(SimStateObjectBase stateObjectBase, int bytesRead);

        /// <summary>
        /// 产生ping包
        /// </summary>
        /// <returns></returns>
        internal abstract byte[] GenPingPackage();

        /// <summary>
        /// 产生Pong包
        /// </summary>
        /// <returns></returns>
        internal abstract byte[] GenPongPackage();

        /// <summary>
        /// 发送数据封包
        /// </summary>
        /// <param name="packInfo">封包信息</param>
        /// <returns></returns>
        internal abstract byte[] PackFrame(PackInfo packInfo);


        /// <summary>
        /// 发送数据封包
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal abstract byte[] PackFrame(ref byte[] data);

        /// <summary>
        /// 发送数据封包
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal abstract byte[] PackFrame(List<byte> data);

        /// <summary>
        /// 将字节集转换为GUID字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        internal static string ConvertGUID(byte[] bytes)
        {
            var strBuilder = new StringBuilder(32);
            try
            {
                foreach (byte item in bytes)
                {
                    // Each byte becomes two upper-case hex digits with no separators, so a 16-byte
                    // GUID gives the 32 characters reserved above. Guid.ToByteArray stores the
                    // first three fields little-endian, so the byte order here differs from
                    // Guid.ToString. A null array throws when enumerated.
                    strBuilder.Append(item.ToString("X2"));
                }
            }
            catch (Exception)
            {
                throw;
            }
            return strBuilder.ToString();
        }
    }
}
