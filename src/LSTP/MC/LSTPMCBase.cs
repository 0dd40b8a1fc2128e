/*
 * Maps LSTP route strings to controller methods found by reflection and dispatches requests to
 * them. GetControllers must run before any request, because OnRequest and FindRouter read the
 * Routers table it builds. Each request gets a new controller instance with Request and Response
 * set, and the method's CSon result becomes the response body. Errors from the method are written
 * as status 1, and a missing route is written as status -1.
 */
using JalsaTor.Extension;
using JalsaTor.IO;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace JalsaTor.Net.LSTP.MC
{
    /// <summary>
    /// 封装Api调用
    /// </summary>
    public class LSTPMCBase
    {
        #region 公共属性
        /// <summary>
        /// IP地址
        /// </summary>
        public IPAddress IP { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        #endregion
        #region 内部属性
        /// <summary>
        /// 路由表
        /// </summary>
        internal Dictionary<string, RouterInfo> Routers { get; set; }
        #endregion
        #region 保护方法
        /// <summary>
        /// 找到Api
        /// </summary>
        protected void GetControllers()
        {
            try
            {
                Routers = new Dictionary<string, RouterInfo>();
                // Loads the file "<entry assembly name>.dll" from the application base directory,
                // so only controllers compiled into the entry assembly are found.
                string projectName = Assembly.GetEntryAssembly().GetName().Name;
                Type[] types = Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + projectName + ".dll").GetTypes();
                if (types != null)
                {
                    //LSTPControllerBase                    
                    foreach (Type type in types)
                    {
                        // Only the base type's simple name is compared, so only direct subclasses
                        // are registered. A class that derives from a controller subclass is not.
                        if (type.BaseType != null && type.BaseType.Name == "LSTPControllerBase")
                        {
                            //控制器
                            string ctlName = type.Name;
                            // The last "Controller" and everything after it are cut off, so
                            // "DeviceController" becomes "device". A name without "Controller" is
                            // kept unchanged, without lowercasing.
                            int i = ctlName.LastIndexOf("Controller");
                            if (i != -1)
                            {
                                ctlName = ctlName.Substring(0, i).ToLower();
                            }
                            //查找方法
                            MethodInfo[] ms = type.GetMethods();
                            if (ms != null)
                            {
                                // Routes are "/controller/method" in lower case, built from public
                                // methods marked with LSTPApiAttribute. Two marked methods whose
                                // names differ only by case, or are overloads, produce the same
                                // key, and Dictionary.Add throws ArgumentException, which reaches
                                // the constructor.
                                foreach (var m in ms)
                                {
                                    //查找标记
                                    if (m.GetCustomAttributes(typeof(LSTPApiAttribute)).IsNullOrEmpty())
                                    {
                                        continue;
                                    }
                                    //存储
                                    Routers.Add("/" + ctlName + "/" + m.Name.ToLower(), new RouterInfo() { ControllerType = type, Method = m });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 处理请求
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        protected void OnRequest(LSTPRequest request, LSTPWebResponse response)
        {
            try
            {
                // FindRouter lowercases the route, so "/Device/GetInfo" finds "/device/getinfo".
                var findRouter = FindRouter(request.Router);
                if (findRouter == null)
                {
                    // Uses the internal writer, because WriteError rejects negative statuses.
                    response.WriteInterError(-1, "未找到路由~");
                    return;
                }
                try
                {
                    //构造
                    var obj = (LSTPControllerBase)Activator.CreateInstance(findRouter.ControllerType);
                    //初始化Api
                    obj.Request = request;
                    obj.Response = response;
                    object result = null;
                    // A method with no parameters is invoked with none. Any other method receives
                    // request.Body as its single argument, and a method with two or more
                    // parameters throws TargetParameterCountException, which becomes a status 1
                    // error below.
                    if (findRouter.Method.GetParameters().IsNullOrEmpty())
                    {
                        result = findRouter.Method.Invoke(obj, null);
                    }
                    else
                    {
                        result = findRouter.Method.Invoke(obj, new object[] { request.Body });
                    }

                    CSon res = null;
                    if (result != null)
                    {
                        // A non-CSon return value throws InvalidCastException here, which is
                        // reported as a status 1 error.
                        res = (CSon)result;
                    }
                    else
                    {
                        res = CSon.CSonObjectNull;
                    }
                    //写入响应
                    response.Write(res);
                }
                catch (Exception ex)
                {
                    // MethodInfo.Invoke wraps exceptions thrown by the method in
                    // TargetInvocationException, so the inner exception's message is the one
                    // written.
                    response.WriteError(1, (ex.InnerException ?? ex).Message);
                }
            }
            catch (Exception ex)
            {
                // Reached when writing to the response itself fails, or when request.Router is
                // null. Such errors are only logged.
                FyLogContext.Write(ex.Message);
            }

        }

        /// <summary>
        /// 获取路由
        /// </summary>
        /// <param name="router"></param>
        /// <returns></returns>
        internal RouterInfo FindRouter(string router)
        {
            RouterInfo findRouterInfo = null;
            try
            {
                // A route that is not in the table leaves findRouterInfo null, which OnRequest
                // reports as status -1.
                router = router.ToLower();
                Routers.TryGetValue(router, out findRouterInfo);
            }
            catch (Exception)
            {
                throw;
            }
            return findRouterInfo;
        }
        #endregion
    }
}
