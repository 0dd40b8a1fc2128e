/*
 * Shared request decoding and response building for both ends of an LSTP link, plus the receiving
 * side of chunked file transfer. A parsed CSon frame is classified by IsRequest and copied into an
 * LSTPRequest by DecodeRequest. CreateResponseAndCallback then passes it to SaveFile or to
 * OnRequestCallback and serializes the response into the caller's byte list. Between chunks,
 * SaveFile keeps each transfer's destination path in _receivingFiles, so the first chunk of a file
 * must arrive before any later chunk.
 */
using JalsaTor.IO;
using System.IO;
using System;
using System.Collections.Generic;

namespace JalsaTor.Net.LSTP
{
    /// <summary>
    /// Base for both LSTPConnection and LSTPListener. Each instance owns its own file-receiving
    /// registry, so every chunk of one transfer must reach the instance that handled its first
    /// chunk.
    /// </summary>
    public class LSTPBase
    {
        /// <summary>
        /// ipv4
        /// </summary>
        public System.Net.IPAddress IP { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }


        /// <summary>
        /// 请求回调
        /// </summary>
        public Action<LSTPRequest, LSTPWebResponse> OnRequestCallback { get; set; }

        /// <summary>
        /// 当接收到前端传输文件时，并需要保存文件，会调用此方法
        /// </summary>
        public Func<FileRequest, ReceiveFileConfig> OnBeginReceiveFile { get; set; }
        /// <summary>
        /// 当文件传输结束时，调用此方法
        /// </summary>
        public Action<FileRequest> OnEndReceiveFile { get; set; }

        /// <summary>
        /// 正在接收的文件，按连接和文件ID记录本端确定的保存路径
        /// </summary>
        private readonly Dictionary<(LSTPConnection, string), string> _receivingFiles = new Dictionary<(LSTPConnection, string), string>();

        /// <summary>
        /// Copies the wire fields of a request frame into the request object; mediaType is read
        /// from inside the head dictionary, where LSTPWebRequest.ToRequest stores it.
        /// </summary>
        protected void DecodeRequest(LSTPRequest request, CSon cSon)
        {
            try
            {
                request.RequestId = cSon["requestId"].BytesValue;
                request.Router = cSon["router"].StringValue;
                request.Head = cSon["head"];
                request.MediaType = request.Head["mediaType"];
                request.Body = cSon["body"];
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A frame counts as a request only when it carries a "router" key; every other frame is
        /// treated as a response to something this side sent.
        /// </summary>
        protected bool IsRequest(CSon cSon)
        {
            bool result = false;

            try
            {
                if (cSon.IsContainKey("router"))
                {
                    result = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        protected void CreateResponseAndCallback(LSTPRequest request, ref List<byte> bytes)
        {
            try
            {
                LSTPWebResponse response = new LSTPWebResponse();
                response.RequestId = request.RequestId;

                // Status starts at 0, which the sender's file-transfer loop in DistributorRequest
                // reads as success.
                response.Status = 0;

                //文件传输
                if (request.Router == "/tranfileforinter")
                {
                    // The reserved file route is answered internally and never reaches
                    // OnRequestCallback.
                    SaveFile(request, response);
                }
                else
                {
                    OnRequestCallback?.Invoke(request, response);
                }

                // The response is serialized after the handler returns, so whatever the callback
                // wrote into it goes back under the same request id.
                CSon resp= response.ToResponse();
                resp.ToBytesList(ref bytes);

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes one received file chunk to disk. The head carries totals, pos, length, fileid,
        /// tag and the source names. The response body echoes totals, pos, fileid, dfilename and
        /// tag so the sender can decide on the next chunk. A chunk at pos 0 opens a transfer and
        /// picks its destination; later chunks must find that path under the same connection and
        /// fileid.
        /// </summary>
        private void SaveFile(LSTPRequest request, LSTPWebResponse response)
        {
            long totalLen = 0;
            long pos = 0;
            string fileId = string.Empty;
            string fullFileName = string.Empty;
            string tag = string.Empty;
            try
            {
                totalLen = request.Head["totals"].LongValue.Value;
                pos = request.Head["pos"].LongValue.Value;
                int length= request.Head["length"].IntValue.Value;
                var sourceFileFullName = request.Head["fullname"].StringValue;
                var sourceFileName = request.Head["filename"].StringValue;
                fileId = request.Head["fileid"].StringValue;
                tag = request.Head["tag"].StringValue;
                fullFileName = request.Head["dfilename"].StringValue;

                // Position 0 marks the first chunk, so the destination is resolved once here and
                // remembered for the later chunks.
                if (pos == 0)
                {
                    ReceiveFileConfig receiveFileConfig = null;
                    if (this.OnBeginReceiveFile != null)
                    {
                        FileRequest fileRequest = new FileRequest();
                        fileRequest.LSTPConnection = request.Connection;
                        fileRequest.TotalLength = totalLen;
                        fileRequest.Position = pos;
                        fileRequest.BlockLength = length;
                        fileRequest.FileName = sourceFileName;
                        fileRequest.Tag = tag;

                        receiveFileConfig = this.OnBeginReceiveFile.Invoke(fileRequest);

                        // A blank DestName keeps the source file's own name under the returned
                        // Path; for example, Path "in" with source "a.txt" gives "in\a.txt".
                        fullFileName = Path.Combine(receiveFileConfig.Path, string.IsNullOrWhiteSpace(receiveFileConfig.DestName) ? Path.GetFileName(sourceFileName) : receiveFileConfig.DestName);
                    }else
                    {
                        // Without a handler, files are saved in a "files" folder under the
                        // application base directory.
                        fullFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files", Path.GetFileName(sourceFileName));
                    }

                    var file = new FileInfo(fullFileName);
                    if (!file.Directory.Exists)
                    {
                        file.Directory.Create();
                    }

                    lock (this._receivingFiles)
                    {
                        // The key includes the connection as well as the fileid, so two clients
                        // that use the same fileid keep separate paths. The indexer overwrites any
                        // earlier entry with the same key.
                        this._receivingFiles[(request.Connection, fileId)] = fullFileName;
                    }
                }
                else
                {
                    string receivingFileName;
                    lock (this._receivingFiles)
                    {
                        // A later chunk with no registered transfer fails here and is reported as
                        // a transfer error. This happens, for example, when it arrives after its
                        // first chunk failed or after the transfer completed.
                        if (!this._receivingFiles.TryGetValue((request.Connection, fileId), out receivingFileName))
                        {
                            throw new Exception("未找到对应的文件接收任务");
                        }
                    }
                    fullFileName = receivingFileName;
                }

                //准备数据
                var val = request.Body.BytesValue;

                //尝试在创始块删除同名文件
                if (pos == 0 && File.Exists(fullFileName))
                {
                    // Deleting an existing file first matters because FileMode.OpenOrCreate would
                    // otherwise keep the tail of a longer old file past the new data.
                    File.Delete(fullFileName);
                }
                // Each chunk reopens the file and seeks to its own offset, so a chunk is written
                // at its offset whatever the file's current length.
                using (var fs = new FileStream(fullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fs.Position = pos;
                    // Writes exactly the head's length bytes from the body, so that length must
                    // not exceed the body's byte count.
                    fs.Write(val, 0, length);
                }
                //是否传输结束
                if (pos + length >= totalLen)
                {
                    // Reaching totals ends the transfer. For example, totals 2,500,000 with pos
                    // 2,097,152 and length 402,848 add up to totals, so the registry entry is
                    // dropped before OnEndReceiveFile runs.
                    lock (this._receivingFiles)
                    {
                        this._receivingFiles.Remove((request.Connection, fileId));
                    }
                    if (OnEndReceiveFile != null)
                    {

                        FileRequest fileRequest = new FileRequest();
                        fileRequest.LSTPConnection = request.Connection;
                        fileRequest.TotalLength = totalLen;
                        fileRequest.Position = pos;
                        fileRequest.BlockLength = length;
                        fileRequest.FileName = sourceFileName;
                        fileRequest.Tag = tag;

                        OnEndReceiveFile.Invoke(fileRequest);

                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is written into the response rather than thrown, so the sender still
                // gets a reply for this chunk and can resend it.
                response.WriteInterError(-2, "文件传输:" + ex.Message);
            }
            finally
            {
                // Runs on success and on failure. The echoed pos is the received offset, not the
                // next one; the sender advances it itself.
                CSon body = new CSon(CSon.CSonTypes.CSDictionary);
                body.Add("totals", totalLen);
                body.Add("pos", pos);
                body.Add("fileid", fileId);
                body.Add("dfilename", fullFileName);
                body.Add("tag", tag);
                response.Body = body;
            }
        }




    }
}
