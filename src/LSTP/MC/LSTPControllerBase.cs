namespace JalsaTor.Net.LSTP.MC
{
    /// <summary>
    /// 控制器基类
    /// </summary>
    public class LSTPControllerBase
    {
        #region 公共属性

        /// <summary>
        /// Api请求
        /// </summary>
        public LSTPRequest Request { get; internal set; }

        /// <summary>
        /// Api响应
        /// </summary>
        public LSTPWebResponse Response { get; internal set; }
        #endregion
    }
}
