using System;

namespace JalsaTor.Net.IOT.DeviceEdge.Communication
{
    /// <summary>
    /// 设备命令
    /// </summary>
    public class DeviceCommand
    {
        #region 公共属性
        /// <summary>
        /// 状态对象
        /// </summary>
        public IOTStateObject IOTStateObject { get; internal set; }
        /// <summary>
        /// 命令信息
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// 命令数据
        /// </summary>
        public Byte[] Data { get; set; }

        /// <summary>
        /// 是否需要设备回复
        /// </summary>
        public bool NeedReply { get; set; }

        /// <summary>
        /// 重试次数，默认不重试
        /// </summary>
        public short RetryTimes { get; set; }
        /// <summary>
        /// 接收数据过滤
        /// </summary>
        public FilterHandler FilterFunc { get; set; }
        /// <summary>
        /// 响应数据回调
        /// </summary>
        public ReceiveCallbackHandler ReceiveCallback { get; set; }
        /// <summary>
        /// 发送时间
        /// </summary>
        internal DateTime? SendTime { get; set; }
        /// <summary>
        /// 发送次数
        /// </summary>
        internal int SendCount { get; set; }
        /// <summary>
        /// 命令标识，判断是否已经发送
        /// </summary>
        internal bool Flag { get; set; }
        #endregion
        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="data"></param>
        public DeviceCommand(IOTStateObject iOTStateObject, byte[] data, FilterHandler filter = null, ReceiveCallbackHandler receiveCallback = null)
        {
            // Constructors without needReply default to expecting a reply with no retries.
            Init(iOTStateObject, string.Empty, data, true, 0, filter, receiveCallback);
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="info"></param>
        /// <param name="data"></param>
        public DeviceCommand(IOTStateObject iOTStateObject, string info, byte[] data, FilterHandler filter = null, ReceiveCallbackHandler receiveCallback = null)
        {
            // Same defaults as above: a reply is expected and there are no retries.
            Init(iOTStateObject, info, data, true, 0, filter, receiveCallback);
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="info"></param>
        /// <param name="data"></param>
        /// <param name="needReply"></param>
        /// <param name="retryTime"></param>
        public DeviceCommand(IOTStateObject iOTStateObject, string info, byte[] data, bool needReply, short retryTime, FilterHandler filter = null, ReceiveCallbackHandler receiveCallback = null)
        {
            // When needReply is false, the command is dequeued before it is sent, goes out once
            // and never marks the session busy.
            Init(iOTStateObject, info, data, needReply, retryTime, filter, receiveCallback);
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="info"></param>
        /// <param name="data"></param>
        /// <param name="needReply"></param>
        /// <param name="retryTime"></param>
        private void Init(IOTStateObject iOTStateObject, string info, byte[] data, bool needReply, short retryTime, FilterHandler filter = null, ReceiveCallbackHandler receiveCallback = null)
        {
            this.IOTStateObject = iOTStateObject;
            this.Info = info;
            this.Data = data;
            this.NeedReply = needReply;
            // RetryTimes counts the extra sends allowed after the first; the limit is checked as
            // SendCount > RetryTimes.
            this.RetryTimes = retryTime;
            // If the filter returns false, the received data is not this command's reply and the
            // command stays queued.
            this.FilterFunc = filter;
            this.ReceiveCallback = receiveCallback;
        }
        #endregion
        #region 回调
        /// <summary>
        /// 过滤器
        /// </summary>
        /// <param name="iOTStateObject"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public delegate bool FilterHandler(IOTStateObject iOTStateObject, byte[] data);

        /// <summary>
        /// 接受回调
        /// </summary>
        public delegate void ReceiveCallbackHandler();
        #endregion
    }
}
