/*
 * One client-side or accepted LSTP link that sends requests, matches responses to their callbacks
 * and pushes files in 1 MiB chunks. BeginCall stores a callback under the hex form of the request
 * id before sending. An incoming response reaches DistributorRequest, which runs that callback if
 * one is waiting. Otherwise it treats the body as a file-chunk acknowledgement and sends the next
 * chunk or a retry. Incoming requests are answered through the shared LSTPBase path, and the
 * public constructor starts a background loop that prunes stale pending requests and file
 * transfers every minute.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using JalsaTor.AssistantServices;
using JalsaTor.Converter;
using JalsaTor.Net.SimSocket;
using System.IO;
using JalsaTor.IO;

namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// 客户端连接
    /// </summary>
    public class LSTPConnection : LSTPBase
    {

        /// <summary>
        /// Each chunk is 1,048,576 bytes. The sender's end-of-file test in DistributorRequest
        /// advances by this full size for every chunk.
        /// </summary>
        const int FileBlock = 1024 * 1024;//文件分块大小

        /// <summary>
        /// All sends in this class go through this client; accepted connections receive it from the
        /// listener, and outgoing ones create it.
        /// </summary>
        internal SimClient SimClient { get; }

        /// <summary>
        /// 服务端使用连接名管理
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否自动重连
        /// </summary>
        public bool IsAutoReconnect { get => SimClient.IsAutoReconnect; set => SimClient.IsAutoReconnect = value; }


        /// <summary>
        /// 断开连接后的回调函数
        /// </summary>
        public Action<LSTPConnection> OnDisConnect { get; set; }

        /// <summary>
        /// 客户端请求任务
        /// </summary>
        Dictionary<string, RequestInfo> _requests = new Dictionary<string, RequestInfo>();
        /// <summary>
        /// 超大文件传输任务
        /// </summary>
        Dictionary<string, FileRequestInfo> _fileTransfer = new Dictionary<string, FileRequestInfo>();


        /// <summary>
        /// Used by LSTPListener for accepted sockets. It only wraps the client, starting no cleanup
        /// loop and wiring no callbacks; the listener routes this client's events itself.
        /// </summary>
        internal LSTPConnection(SimClient client)
        {
            SimClient = client;
        }


        /// <summary>
        /// 新建一客户端与服务端连接
        /// </summary>
        /// <param name="remoteIp"></param>
        /// <param name="remotePort"></param>
        /// <param name="onRequestCallback"></param>
        public LSTPConnection(System.Net.IPAddress remoteIp,int remotePort,Action<LSTPRequest, LSTPWebResponse> onRequestCallback)
        {
            try
            {
                IAssistantServiceContext serviceContext= AssistantServiceContext.CreateService(30);
                serviceContext.Run();
                this.IP = remoteIp;
                this.Port = remotePort;
                this.OnRequestCallback = onRequestCallback;
                this.SimClient = new SimClient(remoteIp, remotePort);
                // Tag points back to this connection, so socket-level callbacks can recover it.
                this.SimClient.Tag = this;
                this.SimClient.OnReceive = this.OnReceive;
                this.SimClient.OnDisConnect = (SimClient simClient) =>
                {
                    this.OnDisConnect?.Invoke(this);
                };

                // The receive and disconnect callbacks are assigned before Connect, so they are
                // already in place for anything the client reports once connected.
                this.SimClient.Connect();

                // The cleanup loop runs without end on a task for as long as the process lives.
                Task t = new Task(GC);
                t.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region 内部回调函数
        /// <summary>
        /// Parses each received frame as one CSon value. Requests are answered on this same client;
        /// every other frame is routed as a response.
        /// </summary>
        private void OnReceive(SimClient simClient, FrameInfo frame)
        {
            try
            {
                int pos = 0;
                var cSon = CSon.Parse(frame.Frame.AsSpan(), ref pos, frame.Frame.Length);
                if (IsRequest(cSon))
                {
                    LSTPRequest request = new LSTPRequest();
                    request.Connection = this;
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

                    // The first 16 bytes of the request id become the same hex key that BeginCall
                    // registered, so the lookup matches.
                    var strGuid = NumberConversion.BytesToHexString(response.RequestId, 0, 16, false);

                    DistributorRequest(strGuid, response);
                }

            }catch(Exception ex)
            {
                // Errors are logged and not rethrown to the socket layer.
                global::FyLogContext.Write(ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// 以指定回调函数进行传输方式细化方式处理。
        /// </summary>
        /// <param name="request"></param>
        /// <param name="callback"></param>
        public void BeginCall(LSTPWebRequest request,Action<LSTPResponse> callback)
        {
            try
            {
                if (request == null)
                {
                    throw new Exception("传入请求为空~");
                }

                // ToRequest also stamps mediaType into the head before the request is serialized.
                var cSon = request.ToRequest();
                List<byte> src = null;
                cSon.ToBytesList(ref src);
                var key = NumberConversion.BytesToHexString(request.RequestId, 0, 16, false);
                // The callback is registered before Send, so a fast reply can find it.
                // Dictionary.Add throws if the same request object is sent twice, because its id
                // is fixed for the life of the instance.
                lock (this._requests)
                {
                    this._requests.Add(key, new RequestInfo { Callback = callback });
                }
                SimClient.Send(src);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 传输文件至前端
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="finishCallback"></param>
        public void BeginSendFile(string fileName, string tag, Action finishCallback)
        {
            try
            {
                string fileId = string.Empty;
                // Reads and sends only the first chunk; CreateFileTransferRequest fills in a new
                // fileId. The receiver's replies, handled in DistributorRequest, drive the later
                // chunks.
                var request = CreateFileTransferRequest(fileName, tag, ref fileId, 0, "");
                lock (this._fileTransfer)
                {
                    // The transfer is stored under fileId, so the fileid echoed in a reply leads
                    // back to the source path and the finish callback.
                    this._fileTransfer.Add(fileId, new FileRequestInfo() { Callback = finishCallback, FullName = fileName, ShortName = new FileInfo(fileName).Name });
                }
                var cSon = request.ToRequest();
                List<byte> src = null;
                cSon.ToBytesList(ref src);
                SimClient.Send(src);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Builds the request for one chunk starting at pos, reopening the file each time, so
        /// totals reflects the file's current length. A blank fileId gets a new 32-digit GUID. Each
        /// call makes a new LSTPWebRequest with a new request id that is never registered in
        /// _requests, which is why chunk replies fall through to the file branch of
        /// DistributorRequest.
        /// </summary>
        private LSTPWebRequest CreateFileTransferRequest(string fileName, string tag, ref string fileId, long pos,string dfileName)
        {
            LSTPWebRequest result = new LSTPWebRequest((@"/tranfileforinter"));
            try
            {
                long totalLen = 0;
                byte[] val = new byte[FileBlock];
                int length = 0;
                if (string.IsNullOrWhiteSpace(fileId))
                {
                    fileId = Guid.NewGuid().ToString("N");
                }
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    totalLen = fs.Length;
                    fs.Position = pos;
                    // length is the byte count actually read; at or past the end of the file it is
                    // 0.
                    length = fs.Read(val, 0, FileBlock);
                }

                result.Head.Add("totals",totalLen);
                result.Head.Add("pos",pos);
                result.Head.Add("length", length);
                result.Head.Add("fullname", fileName);
                result.Head.Add("filename", new FileInfo(fileName).Name);
                result.Head.Add("fileid", fileId);
                // Empty on the first chunk; later chunks pass back the destination that the
                // receiver echoed.
                result.Head.Add("dfilename", dfileName);
                result.Head.Add("tag", tag ==null ? "" : tag);
                CSon obj = null;
                // A short chunk is copied into an array of exactly length bytes; a full chunk
                // sends the buffer as is.
                if (length < FileBlock)
                {
                    obj = val.AsSpan(0, length).ToArray();
                }
                else
                {
                    obj = val;
                }

                result.Body = obj;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Routes a response to the callback waiting on its request id or, if none is registered,
        /// to the chunked file sender. The callback entry is removed under the lock before it is
        /// invoked, so each response fires a callback at most once.
        /// </summary>
        internal void DistributorRequest(string strRequestId, LSTPResponse response)
        {
            try
            {

                Action<LSTPResponse> callback = null;
                lock (this._requests)
                {

                    if (this._requests.ContainsKey(strRequestId))
                    {
                        callback = this._requests[strRequestId].Callback;
                        this._requests.Remove(strRequestId);
                    }

                }

                if (callback != null)
                {
                    callback?.Invoke(response);
                }
                else
                {
                    //以下代码是对超大文件的继续传输内容。
                    if (response.Body == null) { return; }
                    // A reply with no body, or with a null body, is not a file acknowledgement and
                    // is dropped.
                    if (response.Body.IsCSonNull) { return; }
                    if (response.Body.IsContainKey("fileid"))
                    {
                        var totalLen = response.Body["totals"].LongValue.Value;
                        var pos = response.Body["pos"].LongValue.Value;
                        var fileId = response.Body["fileid"].StringValue;
                        var dFileName = response.Body["dfilename"].StringValue;
                        var tag = response.Body["tag"].StringValue;
                        FileRequestInfo val = null;
                        lock (this._fileTransfer)
                        {
                            if (_fileTransfer.ContainsKey(fileId))
                            {
                                val = _fileTransfer[fileId];
                            }
                        }
                        // An unknown fileid, such as one already finished or pruned by GC, is
                        // ignored.
                        if (val != null)
                        {
                            // Refreshing RequestTime keeps an active transfer from being pruned
                            // after 60 minutes.
                            val.RequestTime = DateTime.Now;
                            LSTPWebRequest request = null;
                            if (response.Status == 0)
                            {
                                // Completion is judged from the acknowledged pos. For example,
                                // with totals 2,500,000, the replies at pos 0 and 1,048,576 lead
                                // to chunks at 1,048,576 and 2,097,152. The reply at 2,097,152
                                // finishes the transfer because 2,097,152 + 1,048,576 >=
                                // 2,500,000.
                                if (pos + LSTPConnection.FileBlock >= totalLen)
                                {
                                    // The finish callback runs before the entry is removed and
                                    // outside the lock.
                                    val.Callback?.Invoke();

                                    lock (this._fileTransfer)
                                    {
                                        _fileTransfer.Remove(fileId);
                                    }
                                }else
                                {
                                    pos += LSTPConnection.FileBlock;
                                    request = CreateFileTransferRequest(val.FullName, tag, ref fileId, pos, dFileName);
                                }
                               
                            }
                            else
                            {
                                // A failed chunk is resent at the same pos. The post-increment
                                // allows a resend while the count is 0 through 5, so there are six
                                // resends at most. After that nothing more is sent, and the entry
                                // stays until GC removes it.
                                if (val.ErrorCount++ <= 5)
                                {
                                    request = CreateFileTransferRequest(val.FullName, tag, ref fileId, pos, dFileName);
                                }
                            }
                            // request stays null when the transfer has finished or has used up its
                            // retries, so nothing is sent.
                            if (request != null)
                            {
                                var cSon = request.ToRequest();
                                List<byte> src = null;
                                cSon.ToBytesList(ref src);
                                this.SimClient.Send(src);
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
        /// 连接相关垃圾回收进程。
        /// </summary>
        private void GC()
        {
            // Wakes every 60 seconds and removes entries whose RequestTime is more than 5 minutes
            // old in _requests or more than 60 minutes old in _fileTransfer.
            while (true)
            {
                System.Threading.Thread.Sleep(60000);
                var now = DateTime.Now;
                // Any exception is swallowed so the loop keeps running.
                try
                {
                    // Expired keys are gathered first and removed afterwards, because removing
                    // from a Dictionary while enumerating its Keys throws.
                    List<string> keys = new List<string>();
                    lock (this._requests)
                    {

                        foreach (var key in _requests.Keys)
                        {
                            if ((now - this._requests[key].RequestTime).TotalMinutes > 5)
                            {
                                keys.Add(key);
                            }
                        }
                        if (keys.Count > 0)
                        {
                            foreach (var key in keys)
                            {
                                _requests.Remove(key);
                            }
                        }
                    }
                    keys.Clear();
                    lock (this._fileTransfer)
                    {
                        foreach (var key in _fileTransfer.Keys)
                        {
                            if ((now - this._fileTransfer[key].RequestTime).TotalMinutes > 60)
                            {
                                keys.Add(key);
                            }
                        }
                        if (keys.Count > 0)
                        {
                            foreach (var key in keys)
                            {
                                _fileTransfer.Remove(key);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

    }
}
