/*
 * Outgoing request that serializes into the CSon dictionary that LSTPBase.DecodeRequest reads on
 * the other side. Each instance gets a fresh 16-byte GUID id at construction, and that id is the
 * key for matching its response.
 */
using System;
using JalsaTor.IO;

namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// WEB请求类
    /// </summary>
    public class LSTPWebRequest
    {

        /// <summary>
        /// 请求ID
        /// </summary>
        internal byte[] RequestId { get; } = Guid.NewGuid().ToByteArray();


        /// <summary>
        /// 接收请求的路由地址，路由地址应该以”/“开始。
        /// </summary>
        public string Router { get; internal set; }

        /// <summary>
        /// 默认为cson
        /// </summary>
        public string MediaType { get; set; } = "cson";

        /// <summary>
        /// 请求头信息，为CSon.CSDictionary结构。
        /// </summary>
        public CSon Head { get; } = new CSon(CSon.CSonTypes.CSDictionary);

        /// <summary>
        /// 请求实体，应与MediaType协商数据类型
        /// </summary>
        public CSon Body { get; set; }

        /// <summary>
        /// 创建一请求
        /// </summary>
        /// <param name="router"></param>
        public LSTPWebRequest(string router)
        {
            this.Router = router;
        }


        internal CSon ToRequest()
        {
            CSon httpRequest = new CSon(CSon.CSonTypes.CSDictionary);
            try
            {
                httpRequest.Add("requestId", RequestId);//得到请求ID
                httpRequest.Add("router", this.Router);
                // mediaType is written into the head at send time, so the receiver sees the value
                // MediaType holds when ToRequest runs.
                this.Head.Add("mediaType", MediaType);
                httpRequest.Add("head",this.Head);
                // The body key is always present, holding a CSon null when no body is set, because
                // the receiver reads it unconditionally.
                if (this.Body == null)
                {
                    httpRequest.Add("body", CSon.CSonObjectNull);
                }
                else
                {
                    httpRequest.Add("body", this.Body);

                }
            }catch(Exception)
            {
                throw;
            }
            return httpRequest;
        }

    }
}
