/*
 * Starts the IoT device server. For each BaseProtocol it registers a FyServer on the protocol's
 * port, wired to the protocol's accept hook and sub-package mode. Received data passes the
 * protocol's filter and then goes to CommunicationManager.SendCallback, which matches it to
 * pending commands. After all servers are registered, the startup callback runs, the service
 * context is run, the command send loop starts, and a background task calls
 * CommunicationManager.GC once a minute. The lookup methods search the protocols in list order and
 * return the first match.
 */
using JalsaTor.Extension;
using JalsaTor.AssistantServices;
using JalsaTor.Net.FyNetConnection;
using JalsaTor.Net.IOT.DeviceEdge.Communication;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalsaTor.Net.IOT.DeviceEdge
{
    /// <summary>
    /// IOT服务
    /// </summary>
    public class IOTService
    {
        #region 公共属性
        /// <summary>
        /// 协议集合
        /// </summary>
        public List<BaseProtocol> Protocols { get; private set; }
        /// <summary>
        /// 服务启动回调
        /// </summary>
        public StartUpHandler StartUpCallback { get; set; }
        /// <summary>
        /// 服务上下文
        /// </summary>
        public IAssistantServiceContext serviceContext { get; set; }
        #endregion
        #region 公共方法
        /// <summary>
        /// 启动
        /// </summary>
        public void Start(List<BaseProtocol> protocols)
        {
            try
            {
                Protocols = protocols;
                //每个协议监听各自端口
                foreach (BaseProtocol protocol in protocols)
                {
                    // A 32-digit hex GUID gives each protocol's server a distinct service name.
                    // The lambda captures the loop variable, so each server uses its own protocol.
                    serviceContext.AddService<FyServer>(Guid.NewGuid().ToString("N")).Configure((service) =>
                    {
                        ((FyServer)service).SetPort(protocol.Port)
                        .SetSubPackageMode(protocol.SubPackageMode)
                        .SetAcceptCallback(protocol.AcceptCallback)
                        .SetReceiveCallback((server, stateObject, data) =>
                        {
                            var iotStateObject = (IOTStateObject)stateObject;
                            // Without a protocol filter all received data goes to
                            // CommunicationManager. With one, only data it accepts can complete a
                            // pending command.
                            if (protocol.FilterFunc == null || protocol.FilterFunc(iotStateObject, data))
                            {
                                CommunicationManager.SendCallback(iotStateObject, data);
                            }
                        });
                    });
                }
                // Runs after every FyServer is registered and before Run, so the callback can add
                // or adjust services on the same context.
                StartUpCallback?.Invoke(serviceContext);
                // Run comes before CommunicationManager.Start, so the listeners are running before
                // the send loop is started.
                serviceContext.Run();
                //启动
                CommunicationManager.Start();
                //开启GC
                GC();
                FyLogContext.Write("服务器启动完成");
            }
            catch (Exception ex)
            {
                // Start failures are only logged, so the caller gets no exception.
                FyLogContext.Write("IOTService.Start" + ex.Message);
            }
        }
        /// <summary>
        /// 根据网关SN获取状态对象
        /// </summary>
        /// <param name="gatewaySN"></param>
        /// <param name="port">0表示所有端口</param>
        /// <returns></returns>
        public IOTStateObject FindIOTStateObjectByGatewaySN(string gatewaySN,int port=0)
        {
            IOTStateObject findStateObject = null;
            try
            {
                // With no protocols (for example before Start assigns Protocols) the result is
                // null.
                if (Protocols.IsNullOrEmpty())
                {
                    return findStateObject;
                }
                foreach (BaseProtocol baseProtocol in Protocols)
                {
                    // Port 0 searches every protocol in list order, and the first non-null result
                    // ends the loop.
                    if (port == 0)//所有端口
                    {
                        findStateObject = baseProtocol.FindIOTStateObjectByGatewaySN(gatewaySN);
                    }
                    else
                    {
                        // With a specific port, only protocols on that port are searched.
                        if (baseProtocol.Port != port)
                        {
                            continue;
                        }
                        findStateObject= baseProtocol.FindIOTStateObjectByGatewaySN(gatewaySN);
                    }
                    if(findStateObject!=null)
                    {
                        break;
                    }
                }                
            }
            catch (Exception)
            {
                throw;
            }
            return findStateObject;
        }
        /// <summary>
        /// 根据设备SN获取状态对象
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="port">0表示所有端口</param>
        /// <returns></returns>
        internal virtual IOTStateObject FindIOTStateObjectBySN(string sn,int port=0)
        {
            IOTStateObject findStateObject = null;
            try
            {
                if (Protocols.IsNullOrEmpty())
                {
                    return findStateObject;
                }
                foreach (BaseProtocol baseProtocol in Protocols)
                {
                    if (port == 0)//所有端口
                    {
                        // Same search as FindIOTStateObjectByGatewaySN, but it matches the device
                        // SN against each connection's SNs list.
                        findStateObject = baseProtocol.FindIOTStateObjectBySN(sn);
                    }
                    else
                    {
                        if (baseProtocol.Port != port)
                        {
                            continue;
                        }
                        findStateObject = baseProtocol.FindIOTStateObjectBySN(sn);
                    }
                    if (findStateObject != null)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return findStateObject;
        }
        #endregion
        #region 私有方法
        /// <summary>
        /// GC
        /// </summary>
        private void GC()
        {
            // Sleeps before each call, so the first GC happens one minute after Start. An
            // exception is logged and the loop continues.
            Task task = new Task(() =>
            {
                while (true) 
                {
                    try
                    {
                        System.Threading.Thread.Sleep(1000*60);
                        CommunicationManager.GC();
                    }
                    catch (Exception ex)
                    {
                        FyLogContext.Write("GC:" + ex.Message);
                    }
                }            
            });
            task.Start();
        }
        #endregion
        #region 回调
        /// <summary>
        /// 启动回调
        /// </summary>
        /// <param name="serviceContext"></param>
        public delegate void StartUpHandler(IAssistantServiceContext serviceContext);
        #endregion

    }
}
