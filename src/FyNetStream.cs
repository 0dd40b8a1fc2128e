/*
 * Holds a copy of received bytes in a MemoryStream and reads fixed-size values from it one after
 * another, advancing Position each time. Every typed getter takes its bytes from GetBytes, which
 * throws EndOfStreamException when fewer bytes remain than requested. When StreamDataType is
 * BigEndian the bytes are reversed before NumberConversion turns them into a value, so callers
 * choose the byte order once, at construction. The two-argument overloads then swap one sentinel
 * value for another. A Socket can be attached for SendData, and it is disposed together with the
 * stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using JalsaTor.Converter;

namespace JalsaTor.Net
{
    /// <summary>
    /// 针对TCP流的封装
    /// </summary>
    public class FyNetStream : MemoryStream
    {
        #region 接口

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="datas">数据集合</param>
        /// <param name="offset">起始位置</param>
        /// <param name="count">实际接收数量</param>
        public FyNetStream(FyStreamDataTypes dataType, byte[] datas, int offset, int count)
        {
            // The byte order is fixed here and read by every multi-byte getter; the property
            // setter can still change it later, which affects only subsequent reads.
            this.StreamDataType = dataType;
            // MemoryStream.Write copies count bytes starting at offset into the stream's own
            // expandable buffer, so the caller may reuse datas afterwards; an offset and count
            // that fall outside datas make Write throw.
            base.Write(datas, offset, count);
            // Write leaves Position at the end of the data; rewinding lets the first getter start
            // at byte 0 instead of throwing EndOfStreamException at once.
            base.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="datas">数据集合</param>
        public FyNetStream(FyStreamDataTypes dataType, byte[] datas)
        {
            this.StreamDataType = dataType;
            // Same as the ranged constructor applied to the whole array; a null datas throws on
            // the Length access.
            base.Write(datas, 0, datas.Length);
            base.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        public void SendData(byte[] data)
        {
            // Sends through the socket held in client; nothing in this class assigns it, so it
            // must be set before this call or the call fails on a null reference.
            client.Send(data);
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // A failure while disposing the socket is printed to the console and swallowed, so the
            // MemoryStream underneath is still disposed.
            try
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            base.Dispose(disposing);
        }



        /// <summary>
        /// 获取1个字节
        /// </summary>
        /// <returns></returns>
        public byte GetByte()
        {
            byte[] result = new byte[1];
            try
            {
                // GetBytes either returns exactly one byte or throws, so result[0] cannot go out
                // of range.
                result = GetBytes(1);
            }
            catch (Exception)
            {
                throw;
            }
            return result[0];
        }



        /// <summary>
        /// 获取字节数组
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public byte[] GetBytes(int length)
        {
            // A zero length yields an empty array without moving Position; a negative length makes
            // the array allocation throw before any read.
            byte[] result = new byte[length];
            try
            {
                // MemoryStream.Read returns fewer bytes only at the end, and those bytes are still
                // consumed: with 3 bytes left, GetBytes(4) moves Position to the end and then
                // throws, so the read cannot be retried from the same spot.
                if (Read(result, 0, length) < length)
                {
                    throw new EndOfStreamException();
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }



        /// <summary>
        /// 获取short变量
        /// </summary>
        /// <returns></returns>
        public short GetShort()
        {
            short result = -1;
            try
            {
                var br = GetBytes(2);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {//大端的数据需要反转处理
                    // Wire bytes 01 02 reach the converter as 02 01 in big-endian mode, while a
                    // little-endian stream passes its bytes through unchanged.
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToShort(br);
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 获取数据并进行特殊值代换
        /// </summary>
        /// <param name="forVal">被代换值</param>
        /// <param name="destVal">代换值</param>
        /// <returns></returns>
        public short GetShort(short forVal, short destVal)
        {
            short result = 0;
            try
            {
                result = GetShort();
                // The comparison happens after byte-order handling, so forVal is a decoded number,
                // not raw bytes: GetShort(-1, 0) returns 0 whenever the field decodes to -1.
                result = result == forVal ? destVal : result;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }


        /// <summary>
        /// 获取ushort变量
        /// </summary>
        /// <returns></returns>
        public ushort GetUShort()
        {
            ushort result = 0;
            try
            {
                var br = GetBytes(2);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToUShort(br);
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 获取数据并进行特殊值代换
        /// </summary>
        /// <param name="forVal">被代换值</param>
        /// <param name="destVal">代换值</param>
        /// <returns></returns>
        public ushort GetUShort(ushort forVal, ushort destVal)
        {
            ushort result = 0;
            try
            {
                result = GetUShort();
                // Same sentinel swap for the unsigned value; for example GetUShort(0xFFFF, 0) maps
                // an all-ones field to 0.
                result = result == forVal ? destVal : result;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }



        /// <summary>
        /// 获取int变量
        /// </summary>
        /// <returns></returns>
        public int GetInt()
        {
            int result = -1;
            try
            {
                var br = GetBytes(4);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToInt(br);
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 获取数据并进行特殊值代换
        /// </summary>
        /// <param name="forVal">被代换值</param>
        /// <param name="destVal">代换值</param>
        /// <returns></returns>
        public int GetInt(int forVal, int destVal)
        {
            int result = 0;
            try
            {
                result = GetInt();
                result = result == forVal ? destVal : result;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }



        /// <summary>
        /// 获取uint变量
        /// </summary>
        /// <returns></returns>
        public uint GetUInt()
        {
            uint result = 0;
            try
            {
                var br = GetBytes(4);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToUInt(br);
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// 获取数据并进行特殊值代换
        /// </summary>
        /// <param name="forVal">被代换值</param>
        /// <param name="destVal">代换值</param>
        /// <returns></returns>
        public uint GetUInt(uint forVal, uint destVal)
        {
            uint result = 0;
            try
            {
                // This overload repeats the GetUInt decoding inline rather than calling GetUInt,
                // so any change to how unsigned ints are decoded has to be made in both places.
                var br = GetBytes(4);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToUInt(br);
                result = result == forVal ? destVal : result;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }



        /// <summary>
        /// 获取long变量
        /// </summary>
        /// <returns></returns>
        public long GetLong()
        {
            long result = -1;
            try
            {
                // The eight-byte block is reversed as a whole for big-endian data, the same way
                // the shorter fields are.
                var br = GetBytes(8);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToLong(br);
            }
            catch (Exception)
            {
                throw;

            }
            return result;
        }



        /// <summary>
        /// 获取ulong变量
        /// </summary>
        /// <returns></returns>
        public ulong GetULong()
        {
            ulong result = 0;
            try
            {
                var br = GetBytes(8);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToULong(br);
            }
            catch (Exception)
            {
                throw;

            }
            return result;
        }



        /// <summary>
        /// 获取float变量
        /// </summary>
        /// <returns></returns>
        public float GetFloat()
        {
            float result = 0;
            try
            {
                // The four bytes are reversed as a unit for big-endian data before BytesToFloat
                // reinterprets them.
                var br = GetBytes(4);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToFloat(br);
            }
            catch (Exception)
            {
                throw;

            }
            return result;
        }



        /// <summary>
        /// 获取16进制的字符串
        /// </summary>
        /// <param name="length"></param>
        /// <param name="whiteSpace"></param>
        /// <returns></returns>
        public string GetHexString(int length, bool whiteSpace)
        {
            string result = "";
            try
            {
                var br = GetBytes(length);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    // The whole block of length bytes is reversed, not each field inside it:
                    // reading 0A 0B 0C in big-endian mode produces the hex text for 0C 0B 0A.
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToHexString(br, 0, br.Length, whiteSpace);
            }
            catch (Exception)
            {
                throw;

            }
            return result;
        }


        /// <summary>
        /// 获取指定长度的数据
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public byte[] GetBinary(int length)
        {
            byte[] result = null;
            try
            {
                var br = GetBytes(length);
                if (this.StreamDataType == FyStreamDataTypes.BigEndian)
                {
                    // As in GetHexString, a big-endian stream hands the entire block to
                    // BytesToBinary in reverse order.
                    br = br.Reverse().ToArray();
                }
                result = NumberConversion.BytesToBinary(br);
            }
            catch (Exception)
            {
                throw;

            }
            return result;
        }


        /// <summary>
        /// 跳过指定字节单元
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public void SkipBytes(int length)
        {
            try
            {
                // Advances Position by reading into a throwaway buffer; as in GetBytes, a short
                // remainder is consumed and then reported with EndOfStreamException.
                byte[] bytes = new byte[length];
                if (Read(bytes, 0, bytes.Length) < bytes.Length)
                {
                    throw new EndOfStreamException();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 重写ToString方法使其以HEX形式的字符串输出
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // ToArray returns the full contents regardless of Position, so the hex text includes
            // bytes already read as well as those still pending.
            return NumberConversion.BytesToHexString(this.ToArray(), 0, (int)this.Length, false);
        }


        /// <summary>
        /// 端序枚举
        /// </summary>
        public enum FyStreamDataTypes
        {
            /// <summary>
            /// 小端
            /// </summary>
            LittleEndian,
            /// <summary>
            /// 大端
            /// </summary>
            BigEndian,
        }

        /// <summary>
        /// 数据端序类型
        /// </summary>
        public FyStreamDataTypes StreamDataType { get; set; }

        /// <summary>
        /// 所使用的客户端
        /// </summary>
        public Socket client { get; set; }

        #endregion
    }
}
