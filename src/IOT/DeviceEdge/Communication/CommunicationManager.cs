/*
 * Queues outgoing device commands per connection and sends them from one background loop. Send and
 * SendRange enqueue. Start launches the loop, which sends at most one command per pass and at most
 * one per connection every SplitTime milliseconds. A command that needs a reply stays at the head
 * of its queue and marks the connection busy. It leaves the queue when
 * SendCallback(IOTStateObject, byte[]) matches incoming data to it, or when its retries time out.
 * GC drops connections idle for 30 minutes. Every queue access happens under a lock on _commands.
 */
using JalsaTor.Extension;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalsaTor.Net.IOT.DeviceEdge.Communication
{
    /// <summary>
    /// 指令管理类
    /// </summary>
    public class CommunicationManager
    {
        #region 私有成员
        /// <summary>
        /// 定时器
        /// </summary>
        private static ManualResetEvent _allDone = new ManualResetEvent(false);

        /// <summary>
        /// 缓冲指令
        /// </summary>
        private static Dictionary<IOTStateObject, Queue<DeviceCommand>> _commands = new Dictionary<IOTStateObject, Queue<DeviceCommand>>();

        #endregion
        #region 公共静态属性
        /// <summary>
        /// 发送间隔,毫秒
        /// </summary>
        public static int SplitTime { get; set; } = 100;
        /// <summary>
        /// 设备回复超时时间，秒
        /// </summary>
        public static int TimeOut { get; set; } = 15;
        #endregion
        #region 公共方法
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="command"></param>
        public static void Send(DeviceCommand command)
        {
            try
            {
                // A null command is ignored. A command whose IOTStateObject is null makes the
                // dictionary throw ArgumentNullException, which is rethrown.
                if (command != null)
                {
                    lock (_commands)
                    {
                        // Each state object gets one FIFO queue, created on its first command, so
                        // the order of Send calls is the order of sending for that connection.
                        if (_commands.ContainsKey(command.IOTStateObject))
                        {
                            _commands[command.IOTStateObject].Enqueue(command);
                        }
                        else
                        {
                            Queue<DeviceCommand> commands = new Queue<DeviceCommand>();
                            commands.Enqueue(command);
                            _commands.Add(command.IOTStateObject, commands);
                        }
                        _allDone.Set();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="commands"></param>
        public static void SendRange(List<DeviceCommand> commands)
        {
            try
            {
                // The whole batch is enqueued under a single lock, so the send loop never sees
                // only part of it.
                if (!commands.IsNullOrEmpty())
                {
                    lock (_commands)
                    {
                        foreach (DeviceCommand command in commands)
                        {
                            if (_commands.ContainsKey(command.IOTStateObject))
                            {
                                _commands[command.IOTStateObject].Enqueue(command);
                            }
                            else
                            {
                                Queue<DeviceCommand> queue = new Queue<DeviceCommand>();
                                queue.Enqueue(command);
                                _commands.Add(command.IOTStateObject, queue);
                            }
                        }
                    }
                    _allDone.Set();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 启动
        /// </summary>
        internal static void Start()
        {
            // Each call starts a new, endless loop task.
            HandleUnSendMsg();
        }
        #endregion
        #region 私有方法
        /// <summary>
        /// 处理没有发送的指令
        /// </summary>
        private static void HandleUnSendMsg()
        {
            Task newTask = new Task(() =>
            {
                DeviceCommand thisCmd = null;
                DateTime now = DateTime.Now;
                while (true)
                {
                    try
                    {
                        _allDone.Reset();
                        thisCmd = null;
                        now = DateTime.Now;
                        lock (_commands)
                        {
                            // Sessions are scanned in dictionary order, and the first eligible one
                            // wins because of the break below. One pass therefore sends at most
                            // one command overall.
                            if (_commands.Count > 0)
                            {
                                foreach (var session in _commands.Keys)
                                {
                                    //如果没到发送间隔则跳过去:SplitTime
                                    if ((now - session.LastSendTime).TotalMilliseconds <= SplitTime)
                                    {
                                        continue;
                                    }
                                    // New IOTStateObjects start with LastSendTime 100 seconds in
                                    // the past, so a fresh connection passes the interval check at
                                    // once.
                                    var q = _commands[session];
                                    if (q.Count == 0)
                                    {
                                        // An empty queue stays in the dictionary until GC removes
                                        // its session.
                                        continue;
                                    }
                                    // Peek rather than Dequeue keeps a reply-needing command at
                                    // the head until a reply arrives or its retries run out.
                                    var cmd = q.Peek();
                                    // IsBusy is set only by SendCommand for a reply-needing head
                                    // command, so SendTime has a value here.
                                    if (session.IsBusy)
                                    {
                                        //等待设备回复，未超时则不重发
                                        if ((now - cmd.SendTime.Value).TotalSeconds < TimeOut)
                                        {
                                            continue;
                                        }
                                        //设备回复超时的指令,SendCount大于RetryTimes,移除，判断下个指令
                                        if (cmd.SendCount > cmd.RetryTimes)
                                        {
                                            // Clearing busy lets the next queued command go out on
                                            // a later pass.
                                            session.IsBusy = false;
                                            q.Dequeue();
                                            continue;
                                        }
                                    }
                                    //无需回复的指令只发一次
                                    if (!cmd.NeedReply)
                                    {
                                        // Dequeued before sending, so the command is sent exactly
                                        // once and never marks the session busy.
                                        q.Dequeue();
                                    }
                                    thisCmd = cmd;
                                    break;
                                }
                            }
                        }
                        if (thisCmd != null)
                        {
                            // The send happens outside the lock, so the socket call does not block
                            // Send or SendRange callers.
                            SendCommand(thisCmd);
                        }
                        //等待
                        if (_commands.Count <= 10)
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                        else if (_commands.Count <= 100)
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the loop keeps running.
                        FyLogContext.Write(ex.Message);
                    }
                }
            });
            newTask.Start();
        }

        /// <summary>
        /// 发送命令
        /// </summary>
        /// <param name="thisCmd"></param>
        private static void SendCommand(DeviceCommand thisCmd)
        {
            try
            {
                //标识已发送
                thisCmd.SendCount += 1;
                // SendCount is raised before sending, so the first send records 1. LastSendTime
                // and SendTime share one timestamp, so the send interval and the reply timeout are
                // both measured from the same moment.
                thisCmd.IOTStateObject.LastSendTime = DateTime.Now;
                thisCmd.IOTStateObject.CurrentCommand = thisCmd;
                thisCmd.SendTime = thisCmd.IOTStateObject.LastSendTime;
                if (thisCmd.NeedReply)
                {
                    thisCmd.IOTStateObject.IsBusy = true;
                }
                // The command travels as the async state, so SendCallback(IAsyncResult) can end
                // the send and log it.
                thisCmd.IOTStateObject.WorkSocket.BeginSend(thisCmd.Data, 0, thisCmd.Data.Length, SocketFlags.None, new AsyncCallback(SendCallback), thisCmd);
            }
            catch (Exception ex)
            {
                // A failed BeginSend is only logged. SendCount and busy are already set, so the
                // loop treats the attempt like a send that got no reply and retries after TimeOut.
                FyLogContext.Write("CommunicationManager.SendCommand" + ex.Message);
            }
        }

        /// <summary>
        /// 命令数据回调
        /// </summary>
        /// <param name="iOTStateObject"></param>
        /// <param name="data"></param>
        public static void SendCallback(IOTStateObject iOTStateObject, byte[] data)
        {
            try
            {
                // Entry point for received device data, called by IOTService after the protocol
                // filter.
                if (iOTStateObject == null)
                {
                    return;
                }
                DeviceCommand findResult = null;
                lock (_commands)
                {
                    if (_commands.ContainsKey(iOTStateObject))
                    {
                        var q = _commands[iOTStateObject];
                        if (q.Count > 0)
                        {
                            // Only the queue head is considered, so incoming data is matched to
                            // the oldest pending command. When that command has no FilterFunc, any
                            // data counts as its reply.
                            findResult = q.Peek();
                            //使用外部过滤器过滤
                            if (findResult.FilterFunc != null)
                            {
                                if (!findResult.FilterFunc(iOTStateObject, data))
                                {
                                    findResult = null;
                                }
                            }
                        }
                        if (findResult != null)
                        {
                            // A match clears busy and removes the command, letting the loop move
                            // to the next one.
                            iOTStateObject.IsBusy = false;
                            q.Dequeue();
                        }
                    }
                }
                if (findResult != null)
                {
                    //执行接受回调
                    findResult.ReceiveCallback?.Invoke();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 发送回调
        /// </summary>
        /// <param name="ar"></param>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                DeviceCommand thisCmd = (DeviceCommand)ar.AsyncState;
                // EndSend completes the asynchronous send and rethrows socket errors, which are
                // caught and logged below.
                thisCmd.IOTStateObject.WorkSocket.EndSend(ar);
                string data = Converter.NumberConversion.BytesToHexString(thisCmd.Data, 0, thisCmd.Data.Length, false);
                // With SendCount 1 the send is logged as the first one. SendCount 3 is logged as
                // resend number 2.
                if (thisCmd.SendCount <= 1)
                {
                    FyLogContext.Write("发送#" + thisCmd.Info + "#" + data);
                }
                else
                {
                    FyLogContext.Write($"发送#{thisCmd.Info}#重发第{thisCmd.SendCount-1}次#{data}");
                }
            }
            catch (Exception ex)
            {
                FyLogContext.Write("CommunicationManager.SendCallback" + ex.Message);
            }
        }

        /// <summary>
        /// Gc
        /// </summary>
        internal static void GC()
        {
            try
            {
                var now = DateTime.Now;
                List<IOTStateObject> removeStateObjects = new List<IOTStateObject>();
                lock (_commands)
                {
                    foreach (var stateObject in _commands.Keys)
                    {
                        // A session counts as stale when nothing has been sent to it for 30
                        // minutes or more.
                        if ((now - stateObject.LastSendTime).TotalMinutes >= 30)//30分钟未发送过指令
                        {
                            if (_commands[stateObject].Count <= 0)//没有未发的指令
                            {
                                removeStateObjects.Add(stateObject);
                            }
                            else
                            {
                                // Both branches remove the session. Here its pending commands are
                                // discarded, and their count is logged.
                                removeStateObjects.Add(stateObject);
                                FyLogContext.Write($"调试信息:CommunicationManager.GC:失效的连接依然有{_commands[stateObject].Count}条消息未发送");
                            }
                        }
                    }
                    // Removal happens after the enumeration, because changing a Dictionary inside
                    // its foreach throws InvalidOperationException.
                    if (removeStateObjects.Count > 0)
                    {
                        foreach (var stateObject in removeStateObjects)
                        {
                            _commands.Remove(stateObject);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FyLogContext.Write("CommunicationManager.GC" + ex.Message);
            }
        }
        #endregion
    }
}
