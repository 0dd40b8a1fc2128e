using System;

namespace JalsaTor.AssistantServices
{
    /// <summary>
    /// 后台服务
    /// </summary>
    public interface IAssistantService
    {
        /// <summary>
        /// 设置后台服务配置方法
        /// </summary>
        /// <param name="configFun"></param>
        void Configure(Action<IAssistantService> configFun);

        /// <summary>
        /// 触发后台服务配置
        /// </summary>
        void InvokeConfigure();

        /// <summary>
        /// 启动服务，不应阻塞调用者
        /// </summary>
        /// <param name="assistantServiceContext"></param>
        /// <param name="service"></param>
        void Execute(IAssistantServiceContext assistantServiceContext, IAssistantService service);
    }
}
