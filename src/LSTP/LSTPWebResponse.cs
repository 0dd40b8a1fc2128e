/*
 * Collects the outcome of one LSTP request while a controller handles it, then packs it into a
 * CSon object. WriteError is the public path and accepts only a positive status. WriteInterError
 * takes any status, which LSTPMCBase uses for -1 when no route matches. ToResponse writes
 * requestId, status, error and body, and substitutes CSonObjectNull when no body was written.
 */
using JalsaTor.IO;
using System;

namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// Web响应
    /// </summary>
    public class LSTPWebResponse
    {
        /// <summary>
        /// 请求标识
        /// </summary>
        public byte[] RequestId { get; internal set; }

        /// <summary>
        /// 状态
        /// </summary>
        public int? Status { get; internal set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Error { get; internal set; }

        /// <summary>
        /// 请求内容
        /// </summary>
        public CSon Body { get; internal set; }

        /// <summary>
        /// 写入响应
        /// </summary>
        /// <param name="status"></param>
        /// <param name="error"></param>
        public void WriteError(int status, string error)
        {
            try
            {
                // A status of 0 or below is refused for public callers. For example, WriteError(0,
                // "x") throws and leaves Status and Error unchanged.
                if (status <= 0)
                {
                    throw new Exception("status必须大于0");
                }
                Status = status;
                Error = error;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 写入响应
        /// </summary>
        /// <param name="status"></param>
        /// <param name="error"></param>
        internal void WriteInterError(int status, string error)
        {
            try
            {
                // No range check here, so internal code can record negative codes.
                Status = status;
                Error = error;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 写入响应
        /// </summary>
        /// <param name="data"></param>
        public void Write(CSon data)
        {
            Body = data;
        }
        /// <summary>
        /// 转为CSon
        /// </summary>
        /// <returns></returns>
        internal CSon ToResponse()
        {
            CSon json = new CSon(CSon.CSonTypes.OBJECT);
            try
            {
                json.Add("requestId", RequestId);
                // Status stays null unless an error was written, so a successful response carries
                // a null status.
                json.Add("status", Status);
                json.Add("error", Error);
                // A missing body is sent as CSonObjectNull instead of being left out.
                json.Add("body", Body == null ? CSon.CSonObjectNull : Body);
            }
            catch (Exception)
            {
                throw;
            }
            return json;
        }
    }
}
