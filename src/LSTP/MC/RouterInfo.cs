using System;
using System.Reflection;

namespace JalsaTor.Net.LSTP.MC
{
    /// <summary>
    /// 路由信息
    /// </summary>
    internal class RouterInfo
    {
        #region 公共属性
        /// <summary>
        /// 控制器类型
        /// </summary>
        internal Type ControllerType { get; set; }
        /// <summary>
        /// 方法信息
        /// </summary>
        internal MethodInfo Method { get; set; }       
        #endregion
    }

}
