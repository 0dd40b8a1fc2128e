using JalsaTor.Net.FyNetConnection.Src;
using System;
using System.Collections.Generic;

namespace JalsaTor.Net.IOT.DeviceEdge.Communication
{
    /// <summary>
    /// Tcp状态对象
    /// </summary>
    public class IOTStateObject : StateObjectBase
    {
        #region 公共属性

        /// <summary>
        /// 最后发送指令时间
        /// </summary>
        internal DateTime LastSendTime { get; set; }

        /// <summary>
        /// 是否忙，此参数可以解决同一个设备回复指令的问题
        /// </summary>
        internal bool IsBusy { get; set; }

        /// <summary>
        /// 是否被忽略，可以解决上层服务系统在维护对象关系时候的遍历问题
        /// </summary>
        internal bool IsIgnore { get; set; }
        /// <summary>
        /// 网关设备编号
        /// </summary>
        public string GatewaySN { get; set; }
        /// <summary>
        /// 子设备SN列表
        /// </summary>
        public List<string> SNs { get; set; }
        /// <summary>
        /// 当前指令
        /// </summary>
        public DeviceCommand CurrentCommand { get; set; }
        #endregion
        #region 构造方法  
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="bufferSize"></param>
        /// <param name="genGUID"></param>
        public IOTStateObject(int bufferSize = 1024, bool genGUID = true) : base(bufferSize, genGUID)
        {
            // Starting 100 s in the past lets a new connection pass the SplitTime gap at once. GC
            // counts idle time from here, so an unused connection becomes eligible after 1700 s,
            // about 28 minutes 20 seconds.
            LastSendTime = DateTime.Now.AddSeconds(-100);
        }
        #endregion
    }

}
