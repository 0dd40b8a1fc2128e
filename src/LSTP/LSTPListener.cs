/*
 * Server side of LSTP. Listen starts a SimServer service and wires its accept, receive and cleanup
 * callbacks to this listener. Each accepted SimClient is wrapped in an LSTPConnection, kept in
 * _connections and stored in the client's Tag. OnReceive casts that Tag back to answer requests or
 * to hand responses to that connection's DistributorRequest. OnGC drops a connection when the
 * server reports it collected and raises OnDisconnect, while file chunks from every client are
 * saved through this listener's own registry, keyed by connection.
 */
using System;
using System.Collections.Generic;

using JalsaTor.AssistantServices;
using JalsaTor.Net.SimSocket;
using JalsaTor.IO;
using JalsaTor.Converter;

namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// 服务端监听类，使用此类可以建立服务端的监听，当客户发起连接可以接收并创建一个连接
    /// </summary>
    public class LSTPListener : LSTPBase
    {
        /// <summary>
        /// 当客户端连接时的回调函数
        /// </summary>
        public Action<LSTPConnection> OnAcceptCallback { get; set; }

        /// <summary>
        /// 当客户端断开时的回调函数
        /// </summary>
        public Action<LSTPConnection> OnDisconnect { get; set; }

        /// <summary>
        /// 当前所有连接
        /// </summary>
        List<LSTPConnection> _connections = new List<LSTPConnection>();


        /// <summary>
        /// 以指定ipv4和端口号来创建一个服务端监听器。
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        public LSTPListener( System.Net.IPAddress ipAddress, int port)
        {
            // The address and port are only stored; nothing listens until Listen is called.
            IP = ipAddress;
            Port = port;
        }
        /// <summary>
        /// 服务开始监听
        /// </summary>
        /// <param name="onAccept"></param>
        /// <param name="onRequest"></param>
        public void Listen( Action<LSTPConnection> onAccept, Action<LSTPRequest, LSTPWebResponse> onRequest)
        {
            try
            {
                // The callbacks are set before the server starts, so the first accept or request
                // already sees them.
                OnAcceptCallback = onAccept;
                OnRequestCallback = onRequest;

                IAssistantServiceContext server = AssistantServiceContext.CreateService(30);
                // The service named "sev" is a SimServer whose socket events all route back into
                // this listener.
                server.AddService<SimServer>("sev").Configure(service =>
                {
                    var sev = (SimServer)service;
                    sev.IpAddress = IP;
                    sev.Port = Port;
                    sev.OnAccept = this.OnAccept;
                    sev.OnException = this.OnException;
                    sev.OnReceive = this.OnReceive;
                    sev.OnConnectionGC = this.OnGC;
                });
                server.Run();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 依据传入的名称寻找客户端连接，如果此连接存在，则不为null否则为null.没有找到连接或连接的Name未设置为空将引发异常。
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public LSTPConnection FindConnection(string name)
        {
            LSTPConnection result = null;
            try
            {
                // A blank name throws. A name that no connection carries returns null, and when
                // several connections share a name, the first one added wins.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new Exception("传入name为空~");
                }
                lock (this._connections)
                {
                    foreach (var conn in _connections)
                    {
                        if (conn.Name == name)
                        {
                            result = conn;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }


        #region 内部回调函数
        private void OnAccept(SimClient client)
        {
            try
            {
                // The internal constructor only wraps the client; disconnects for it are reported
                // through this listener's OnDisconnect.
                LSTPConnection conn = new LSTPConnection(client);
                lock (this._connections)
                {
                    this._connections.Add(conn);
                }
                // Tag must be set before this client's frames are handled, since OnReceive casts
                // it back to the connection.
                client.Tag = conn;
                this.OnAcceptCallback?.Invoke(conn);
            }catch(Exception ex)
            {
                global::FyLogContext.Write(ex.Message);
            }
        }
        protected void OnReceive(SimClient client, FrameInfo frame)
        {
            try
            {
                int pos = 0;
                var cSon = CSon.Parse(frame.Frame.AsSpan(), ref pos, frame.Frame.Length);
                if (IsRequest(cSon))
                {
                    LSTPRequest request = new LSTPRequest();
                    // The request belongs to the accepted connection, so its reply goes out on
                    // that client.
                    request.Connection = (LSTPConnection)client.Tag;
                    this.DecodeRequest(request, cSon);
                    List<byte> bytes = null;
                    CreateResponseAndCallback(request, ref bytes);
                    request.Connection.SimClient.Send(bytes);

                }
                else
                {

                    LSTPResponse response = new LSTPResponse();
                    response.RequestId = cSon["requestId"].BytesValue;
                    response.Status = cSon["status"].IntValue;
                    response.Error = cSon["error"].StringValue;
                    response.Body = cSon["body"];

                    // Responses are matched against the connection's pending tables, not the
                    // listener's, because BeginCall and BeginSendFile register there.
                    var conn = (LSTPConnection)client.Tag;
                    var strGuid = NumberConversion.BytesToHexString(response.RequestId, 0, 16, false);
                    conn.DistributorRequest(strGuid, response);
                }
            }
            catch (Exception ex)
            {
                global::FyLogContext.Write(ex.Message);
            }
        }


        private void OnException(Exception ex, SimClient client)
        {

        }

        /// <summary>
        /// GC回调
        /// </summary>
        /// <param name="simClient"></param>
        private void OnGC(SimClient simClient)
        {
            try
            {
                LSTPConnection conn = null;
                lock (this._connections)
                {
                    foreach (var c in _connections)
                    {
                        // Connections are matched by their state object's ID rather than by
                        // reference.
                        if (c.SimClient.SimStateObject.ID == simClient.SimStateObject.ID)
                        {
                            conn = c;

                            break;
                        }
                    }
                    if (conn != null)
                    {
                        _connections.Remove(conn);
                    }
                }

                // OnDisconnect is raised outside the lock and only for a connection that was still
                // tracked.
                if (conn != null && this.OnDisconnect != null)
                {
                    this.OnDisconnect.Invoke(conn);
                }
            }
            catch (Exception ex)
            {
                global::FyLogContext.Write(ex.Message);
            }
        }

        #endregion
    }
}
