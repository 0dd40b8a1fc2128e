/*
 * Turns the callback-based SimClient into a request-and-reply call: it temporarily takes over the
 * client's OnReceive, sends one frame and blocks until a frame arrives or the timeout expires.
 */
using System;
using System.Threading;

namespace JalsaTor.Net.SimSocket
{
    /// <summary>
    /// 同步数据发送器
    /// </summary>
    public class SyncSender
    {
        public byte[] Send(SimClient client, byte[] data, int timeOut = 15000, bool isFinish = true)
        {
            byte[] result = null;
            try
            {
                if (client == null)
                {
                    throw new Exception("传入连接为空~");
                }

                _allDone.Reset();
                _isback = false;

                // The previous handler is restored after the wait, so frames arriving in the
                // meantime go to this sender instead of the usual receiver.
                var previousReceive = client.OnReceive;
                client.OnReceive = ReceiveCallback;
                client.Send(data, isFinish);
                // The timeout is in milliseconds, 15000 by default; a later reply goes to the
                // restored handler.
                _allDone.WaitOne(timeOut);
                client.OnReceive = previousReceive;
                if (!_isback)
                {
                    throw new Exception("请求超时~");
                }

                result = _result;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 接收消息回复
        /// </summary>
        /// <param name="client"></param>
        /// <param name="frame"></param>
        private void ReceiveCallback(SimClient client, FrameInfo frame)
        {
            try
            {
                this._result = frame.Frame;
                this._isback = true;
                _allDone.Set();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The event and result fields belong to the instance and are reset on each call, so one
        /// SyncSender serves one request at a time.
        /// </summary>
        private ManualResetEvent _allDone = new ManualResetEvent(false);
        private bool _isback = false;
        private byte[] _result = null;
    }
}
