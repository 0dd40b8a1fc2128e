using System;

/// <summary>
/// 日志上下文
/// </summary>
public static class FyLogContext
{
    #region 公共方法
    /// <summary>
    /// 向控制台写入一行带时间的日志
    /// </summary>
    /// <param name="message"></param>
    public static void Write(string message)
    {
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
    }
    #endregion
}
