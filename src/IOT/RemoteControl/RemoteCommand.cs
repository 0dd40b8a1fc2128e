namespace JalsaTor.Net.IOT.RemoteControl
{
    /// <summary>
    /// 命令
    /// </summary>
    public class RemoteCommand
    {
        /// <summary>
        /// 命令序列号
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 命令内容
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        public string P { get; set; }

        /// <summary>
        /// 初始化
        /// </summary>
        public RemoteCommand()
        {
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        /// <param name="command"></param>
        /// <param name="p"></param>
        public RemoteCommand(string id, string command, string p = "")
        {
            // P is an empty string when no parameter is given.
            ID = id;
            Command=command;
            P = p;
        }

        /// <summary>
        /// 重写ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, this produces "ID:1,Command:reboot,P:" when the parameter is empty.
            return $"ID:{ID},Command:{Command},P:{P}";
        }
    }
    /// <summary>
    /// 结果
   /// </summary>
    public class RemoteResult
    {
        /// <summary>
        /// 错误内容，成功为空
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// 设置错误信息
        /// </summary>
        /// <param name="message"></param>
        public void SetError(string message)
        {
            // Status is a string. It is "0" for success by default, and SetError switches it to
            // "1" together with the message.
            Status = "1";
            Error = message;
        }
        /// <summary>
        /// 成功为0，失败1
        /// </summary>
        public string Status { get; set; } = "0";
    }
}
