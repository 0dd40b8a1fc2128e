namespace JalsaTor.AssistantServices
{
    /// <summary>
    /// 后台服务上下文
    /// </summary>
    public interface IAssistantServiceContext
    {
        /// <summary>
        /// 创建并添加一个服务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">服务名称</param>
        /// <returns></returns>
        T AddService<T>(string name) where T : IAssistantService, new();

        /// <summary>
        /// 配置并启动所有尚未运行的服务
        /// </summary>
        void Run();
    }
}
