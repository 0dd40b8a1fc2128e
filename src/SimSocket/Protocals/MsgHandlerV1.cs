/*
 * Version 1 of the SimSocket wire format: a handshake and a length-prefixed frame layout. The
 * client sends a 51-byte hello: two marker bytes, its 16-byte GUID, 16 pseudo-random bytes, their
 * XOR with the GUID, and one version byte. The server checks the XOR and answers with a 3-byte
 * reply whose last byte is 1 or 0. After that, each message is a frame whose first byte holds a
 * finished flag and a pack type, and whose second byte gives the payload length, extended by 2 or
 * 4 following bytes for larger payloads. DepackFrame and the PackFrame overloads must agree on
 * this layout, including BitConverter's byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalsaTor.Net.SimSocket.Protocals
{
    /// <summary>
    /// Keeps no state of its own; frame decoding works on the buffer and stream of the state object
    /// passed in.
    /// </summary>
    internal class MsgHandlerV1 : HandlerBase
    {
        #region 通讯握手阶段
        /// <summary>
        /// 生成握手包
        /// </summary>
        /// <returns></returns>
        internal override byte[] GenHelloCSPackage(byte[] byteGuid, ushort version)
        {
            var resultList = new List<byte>();
            try
            {
                //随机生成16位字节
                var byte16Rnd = new byte[16];
                var byte16XorRndClient = new byte[16];
                // The generator is seeded from the first 4 bytes of the GUID, so the same GUID
                // always yields the same 16 bytes.
                var random = new Random(BitConverter.ToInt32(byteGuid, 0));//每个客户端，用自己的GUID起始随机数
                random.NextBytes(byte16Rnd);//生成随机值
                for (int i = 0; i < 16; i++)
                {
                    // Each byte of the third block is the GUID byte XOR the random byte, which
                    // ValidateHello recomputes to check the packet.
                    byte16XorRndClient[i] = (byte)(byteGuid[i] ^ byte16Rnd[i]);
                }

                resultList.Add(0x20);
                resultList.Add(0x08);
                resultList.AddRange(byteGuid);
                resultList.AddRange(byte16Rnd);
                resultList.AddRange(byte16XorRndClient);
                // Only the low 8 bits of the version are sent; for example, 0x0101 goes out as
                // 0x01.
                resultList.Add((byte)(version & 0xff));
            }
            catch (Exception)
            {
                throw;
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// 服务端验证握手包
        /// </summary>
        /// <returns></returns>
        internal override bool ValidateHello(ref byte[] buffer, int bytesRead, ref HelloInfo helloInfo)
        {
            bool result = false;

            try
            {
                if (buffer == null)
                {
                    return false;
                }
                // 51 bytes are needed: 2 marker bytes, three 16-byte blocks and the version byte.
                // Extra bytes are accepted and ignored.
                if (bytesRead < 2 + 16 + 16 + 16 + 1)
                {
                    return false;
                }
                if (buffer[0] != 0x20 || buffer[1] != 8)
                {
                    return false;
                }
                var guid = new byte[16];
                var sb = new StringBuilder(32);
                for (var i = 2; i <= 17; i++)
                {
                    guid[i - 2] = buffer[i];
                    // The GUID is also recorded as 32 uppercase hex digits for the caller.
                    sb.Append(buffer[i].ToString("X2"));
                }
                helloInfo.Guid = sb.ToString();

                var rndClient = new byte[16];
                for (var i = 18; i <= 33; i++)
                {
                    rndClient[i - 18] = buffer[i];
                }
                var rndClientXor = new byte[16];
                for (var i = 34; i <= 49; i++)
                {
                    rndClientXor[i - 34] = buffer[i];
                }
                var sum = new byte[16];
                for (int i = 0; i < 16; i++)
                {
                    // Recomputes GUID XOR random and compares it with the block that was sent; any
                    // mismatching byte fails the handshake. The version byte is not checked.
                    sum[i] = (byte)(guid[i] ^ rndClient[i]);
                }
                result = true;
                for (int i = 0; i < 16; i++)
                {
                    if (sum[i] != rndClientXor[i])
                    {
                        result = false;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 生成握手回发包
        /// </summary>
        /// <returns></returns>
        internal override byte[] GenHelloSCPackage(ref byte[] buffer, bool valResult)
        {
            var result = new byte[3];

            try
            {
                result[0] = 0x20;
                result[1] = 0x08;
                // The third byte carries the server's verdict: 1 for accepted, 0 for rejected.
                result[2] = (byte)(valResult ? 1 : 0);
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 客户端验证握手包
        /// </summary>
        /// <returns></returns>
        internal override bool ValidateHelloReply(ref byte[] buffer, int bytesRead)
        {
            bool result = false;
            try
            {
                if (buffer == null)
                {
                    return result;
                }
                // The reply must be exactly 3 bytes; a longer read is rejected even if it starts
                // with a valid reply.
                if (bytesRead != 3)
                {
                    return result;
                }
                if (buffer[0] == 0x20 && buffer[1] == 8 && buffer[2] == 0x01)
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
        #endregion

        #region 帧相关
        /// <summary>
        /// 解析帧
        /// </summary>
        internal override List<FrameInfo> DepackFrame(SimStateObjectBase stateObjectBase, int bytesRead)
        {
            // Returns null when no complete frame is buffered; otherwise it returns the frames in
            // arrival order.
            List<FrameInfo> frameInfos = null;

            try
            {
                var temp = new Span<byte>(stateObjectBase.buffer, 0, bytesRead);
                // New bytes are appended to the per-connection stream, so a frame split across
                // reads is completed on a later call.
                stateObjectBase.stream.AddRange(temp.ToArray());
                while (stateObjectBase.stream.Count >= 2)
                {
                    int pos = 0;
                    var frame = new FrameInfo();
                    // The high bit of the first byte is the finished flag and the low 4 bits are
                    // the pack type; for example, 0x81 is a finished frame of type 1.
                    if ((stateObjectBase.stream[pos] & 0x80) == 0)  //frame not finish
                    {
                        frame.IsFinished = false;
                    }
                    else if ((stateObjectBase.stream[pos] & 0x80) == 0x80)  //finish
                    {
                        frame.IsFinished = true;
                    }
                    int packType = stateObjectBase.stream[pos] & 0x0f;
                    frame.PackType = (EPackTypes)packType;
                    pos++;
                    int payloadLen = stateObjectBase.stream[pos];
                    // Length byte 126 means a 2-byte length follows, and 127 means a 4-byte length
                    // follows, both read in the machine's byte order as PackFrame writes them. For
                    // example, 0x81 0x05 gives a 5-byte payload starting at offset 2, and a
                    // 300-byte payload starts at offset 4.
                    if (payloadLen == 126)
                    {
                        pos++;
                        // If these extra length bytes have not arrived yet, the indexer throws and
                        // the empty catch ends the loop. The partial header stays buffered for the
                        // next call.
                        payloadLen = BitConverter.ToUInt16(new byte[] { stateObjectBase.stream[pos], stateObjectBase.stream[pos + 1] });
                        pos += 2;
                    }
                    else if (payloadLen == 127)
                    {
                        pos++;
                        var temp4Bytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            temp4Bytes[i] = stateObjectBase.stream[pos + i];
                        }
                        payloadLen = BitConverter.ToInt32(temp4Bytes);
                        pos += 4;
                    }
                    else
                    {
                        pos++;
                    }
                    // If the payload is incomplete, the stream is left untouched and parsing stops
                    // until more bytes arrive.
                    if (pos + payloadLen > stateObjectBase.stream.Count)
                    {
                        break;
                    }
                    if (payloadLen > 0)
                    {
                        frameInfos = frameInfos == null ? new List<FrameInfo>() : frameInfos;
                        frame.Frame = new byte[payloadLen];
                        for (var i = 0; i < payloadLen; i++)
                        {
                            frame.Frame[i] = stateObjectBase.stream[i + pos];
                        }
                        frameInfos.Add(frame);
                        // Only the consumed header and payload are removed, so any following frame
                        // starts at index 0 on the next pass.
                        stateObjectBase.stream.RemoveRange(0, pos + payloadLen);
                    }
                    else
                    {
                        frameInfos = frameInfos == null ? new List<FrameInfo>() : frameInfos;
                        // A zero-length frame, such as a ping or pong, is still reported, with a
                        // null payload.
                        frame.Frame = null;
                        frameInfos.Add(frame);
                        stateObjectBase.stream.RemoveRange(0, pos);
                    }
                }
            }
            catch (Exception)
            {
            }
            return frameInfos;
        }

        /// <summary>
        /// 生成Ping包
        /// </summary>
        internal override byte[] GenPingPackage()
        {
            byte[] result = null;
            try
            {
                // Ping and pong are 2-byte frames: the opcode with the finished bit set, followed
                // by a length of 0.
                result = PackFrame(new PackInfo() { Data = null, IsFinish = true, OpCode = (byte)EPackTypes.Ping });
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// 生成Pong包
        /// </summary>
        internal override byte[] GenPongPackage()
        {
            byte[] result = null;
            try
            {
                result = PackFrame(new PackInfo() { Data = null, IsFinish = true, OpCode = (byte)EPackTypes.Pong });
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 封帧
        /// </summary>
        internal override byte[] PackFrame(PackInfo packInfo)
        {
            // The finished bit is ORed into OpCode, followed by the length encoding DepackFrame
            // expects and then the data; a null PackInfo returns null.
            var result = new List<byte>();
            try
            {
                if (packInfo == null)
                {
                    return null;
                }
                byte opCode = packInfo.OpCode;
                if (packInfo.IsFinish)
                {
                    opCode = (byte)(packInfo.OpCode | 0x80);
                }
                result.Add(opCode);
                var len = packInfo.Data == null ? 0 : packInfo.Data.Length;
                // Lengths up to 125 fit in the length byte. Lengths up to 65,535 use marker 126
                // plus a ushort, and larger ones use 127 plus a 4-byte int. For example, 300 bytes
                // give 126 followed by GetBytes((ushort)300).
                if (len <= 125)
                {
                    result.Add((byte)len);
                }
                else if (len <= 0xffff)
                {
                    result.Add(126);
                    var temp = BitConverter.GetBytes((ushort)len);
                    result.AddRange(temp);
                }
                else
                {
                    result.Add(127);
                    var temp = BitConverter.GetBytes(len);
                    result.AddRange(temp);
                }
                if (packInfo.Data != null)
                {
                    result.AddRange(packInfo.Data);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result.ToArray();
        }

        /// <summary>
        /// 封帧
        /// </summary>
        internal override byte[] PackFrame(ref byte[] data)
        {
            var result = new List<byte>(data.Length);
            try
            {
                // This overload always sends a finished frame of pack type 0, so its first byte is
                // 0x80.
                byte opCode = 0x80;
                result.Add(opCode);
                var len = data == null ? 0 : data.Length;
                if (len <= 125)
                {
                    result.Add((byte)len);
                }
                else if (len <= 0xffff)
                {
                    result.Add(126);
                    var temp = BitConverter.GetBytes((ushort)len);
                    result.AddRange(temp);
                }
                else
                {
                    result.Add(127);
                    var temp = BitConverter.GetBytes(len);
                    result.AddRange(temp);
                }
                if (data != null)
                {
                    result.AddRange(data);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result.ToArray();
        }

        /// <summary>
        /// 封帧
        /// </summary>
        internal override byte[] PackFrame(List<byte> data)
        {
            var result = new List<byte>(data.Count + 5);
            try
            {
                // Like the array overload, this always marks the frame finished with pack type 0.
                byte opCode = 0x80;
                result.Add(opCode);
                var len = data == null ? 0 : data.Count;
                if (len <= 125)
                {
                    result.Add((byte)len);
                }
                else if (len <= 0xffff)
                {
                    result.Add(126);
                    var temp = BitConverter.GetBytes((ushort)len);
                    result.AddRange(temp);
                }
                else
                {
                    result.Add(127);
                    var temp = BitConverter.GetBytes(len);
                    result.AddRange(temp);
                }
                if (data != null)
                {
                    result.AddRange(data);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result.ToArray();
        }



        #endregion
    }

    /// <summary>
    /// 封帧信息
    /// </summary>
    internal class PackInfo
    {
        /// <summary>
        /// 帧数据
        /// </summary>
        internal byte[] Data { get; set; }

        /// <summary>
        /// 是否封帧完成（即无后续数据）
        /// </summary>
        public bool IsFinish { get; set; }

        /// <summary>
        /// 帧操作码
        /// </summary>
        public byte OpCode { get; set; }



    }
}
