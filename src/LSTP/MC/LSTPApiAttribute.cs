using System;

namespace JalsaTor.Net.LSTP.MC
{
    /// <summary>
    /// 标记为Api的方法
    /// </summary>
    public class LSTPApiAttribute : Attribute
    {
        #region 构造方法
        /// <summary>
        /// 初始化
        /// </summary>
        public LSTPApiAttribute()
        {
        }
        #endregion
    }
}
