/*
 * Sends one RemoteCommand to a RemoteControlListener and waits for its reply. It opens an IPv4 TCP
 * connection, sends the command as UTF-8 JSON, reads a single reply of up to 4096 bytes, and
 * deserializes it as a RemoteResult. The socket is disposed on every path, and null is returned
 * when the peer closes without sending data.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalsaTor.Net.IOT.RemoteControl
{
    /// <summary>
    /// 远程控制发送
    /// </summary>
    public class RemoteControlSender
    {
        #region 公共方法
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="remoteIp"></param>
        /// <param name="port"></param>
        /// <param name="remoteCommand"></param>
        public RemoteResult SendCommand(string remoteIp, int port, RemoteCommand remoteCommand)
        {
            RemoteResult result = null;
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Parse throws FormatException on an invalid string. The socket is IPv4,
                // so an IPv6 address fails when connecting.
                var ep = new IPEndPoint(IPAddress.Parse(remoteIp), port);
                // Sends and receives each block for at most 15 seconds, after which a
                // SocketException is thrown to the caller.
                socket.SendTimeout = 15000;
                socket.ReceiveTimeout = 15000;
                var json = JsonSerializer.Serialize(remoteCommand, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                var bytes = Encoding.UTF8.GetBytes(json);
                socket.Connect(ep);
                socket.Send(bytes);
                var buffer = new byte[4096];
                // A single Receive call, so only what arrives in that call (at most 4096 bytes) is
                // parsed.
                var bytesRead = socket.Receive(buffer);
                // Zero bytes means the peer closed the connection, and the method returns null.
                if (bytesRead > 0)
                {
                    json = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    result = JsonSerializer.Deserialize<RemoteResult>(json, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (socket != null)
                {
                    try
                    {
                        // Dispose runs whether or not an exception occurred, and its own errors
                        // are ignored so they cannot hide the original exception.
                        socket.Dispose();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return result;
        }
        #endregion
    }
}
