namespace JalsaTor.Net.IOT.DeviceEdge.Communication
{
    /// <summary>
    /// 设备命令响应
    /// </summary>
    public class CommandReply
    {
        /// <summary>
        /// 状态对象
        /// </summary>
        public IOTStateObject IOTStateObject { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// 初始化
        /// </summary>
        public CommandReply(IOTStateObject iOTStateObject)
        {
            // The state object is fixed at construction. Data stays null until a caller assigns
            // it.
            this.IOTStateObject=iOTStateObject;
        }
    }
}
