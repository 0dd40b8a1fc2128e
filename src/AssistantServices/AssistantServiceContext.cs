/*
 * Holds named background services and starts them. CreateService may raise the thread pool's
 * minimum worker threads. AddService constructs a service and registers it under a unique name.
 * Run configures and executes each registered service that has not been started yet, so Run can be
 * called again after more services are added.
 */
using System.Collections.Generic;
using System.Threading;

namespace JalsaTor.AssistantServices
{
    /// <summary>
    /// 后台服务上下文
    /// </summary>
    public class AssistantServiceContext : IAssistantServiceContext
    {
        #region 私有成员
        /// <summary>
        /// 服务集合
        /// </summary>
        private readonly Dictionary<string, IAssistantService> _services = new Dictionary<string, IAssistantService>();

        /// <summary>
        /// 已运行的服务
        /// </summary>
        private readonly HashSet<IAssistantService> _running = new HashSet<IAssistantService>();
        #endregion

        #region 公共方法
        /// <summary>
        /// 创建服务上下文
        /// </summary>
        /// <param name="threadCount">服务所需的线程池线程数，线程池最小线程数将提高到此数</param>
        /// <returns></returns>
        public static AssistantServiceContext CreateService(int threadCount)
        {
            ThreadPool.GetMinThreads(out int workerThreads, out int ioThreads);
            // Only the worker minimum is raised and the IO minimum is kept. For example, a minimum
            // of 8 with threadCount 16 becomes 16, while threadCount 4 leaves it at 8.
            if (workerThreads < threadCount)
            {
                ThreadPool.SetMinThreads(threadCount, ioThreads);
            }
            return new AssistantServiceContext();
        }

        /// <summary>
        /// 创建并添加一个服务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">服务名称</param>
        /// <returns></returns>
        public T AddService<T>(string name) where T : IAssistantService, new()
        {
            var service = new T();
            lock (_services)
            {
                // Dictionary.Add throws ArgumentException on a duplicate name, and the instance
                // already built is then discarded.
                _services.Add(name, service);
            }
            return service;
        }

        /// <summary>
        /// 配置并启动所有尚未运行的服务
        /// </summary>
        public void Run()
        {
            lock (_services)
            {
                foreach (var service in _services.Values)
                {
                    // HashSet.Add returns false for a service already started, so each one gets
                    // InvokeConfigure then Execute at most once. The lock stays held meanwhile, so
                    // Execute has to return promptly.
                    if (_running.Add(service))
                    {
                        service.InvokeConfigure();
                        service.Execute(this, service);
                    }
                }
            }
        }
        #endregion
    }
}
