using System.Collections.Generic;
using System.Linq;

namespace JalsaTor.Extension
{
    /// <summary>
    /// 集合扩展
    /// </summary>
    public static class EnumerableExtension
    {
        #region 公共方法
        /// <summary>
        /// 集合为null或没有元素
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
        #endregion
    }
}
