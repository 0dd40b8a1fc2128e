/*
 * Converts bytes to numbers, hex text and bit arrays. Each numeric reader decodes from the start
 * of the array as little-endian whatever the host byte order. It throws
 * ArgumentOutOfRangeException when the array is shorter than the type and ignores extra bytes. The
 * text helpers turn a byte range into uppercase hex with optional spaces, or spread every bit into
 * its own byte.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace JalsaTor.Converter
{
    /// <summary>
    /// 数值转换（字节均按小端读取）
    /// </summary>
    public static class NumberConversion
    {
        #region 数值
        /// <summary>
        /// 字节转short
        /// </summary>
        public static short BytesToShort(byte[] bytes)
        {
            // For example, {0xFE, 0xFF} reads as 0xFFFE, which is -2.
            return BinaryPrimitives.ReadInt16LittleEndian(bytes);
        }

        /// <summary>
        /// 字节转ushort
        /// </summary>
        public static ushort BytesToUShort(byte[] bytes)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        }

        /// <summary>
        /// 字节转int
        /// </summary>
        public static int BytesToInt(byte[] bytes)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(bytes);
        }

        /// <summary>
        /// 字节转uint
        /// </summary>
        public static uint BytesToUInt(byte[] bytes)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        }

        /// <summary>
        /// 字节转long
        /// </summary>
        public static long BytesToLong(byte[] bytes)
        {
            return BinaryPrimitives.ReadInt64LittleEndian(bytes);
        }

        /// <summary>
        /// 字节转ulong
        /// </summary>
        public static ulong BytesToULong(byte[] bytes)
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        }

        /// <summary>
        /// 字节转float
        /// </summary>
        public static float BytesToFloat(byte[] bytes)
        {
            // For example, {0, 0, 0xC0, 0x3F} is 0x3FC00000: exponent 127 with the top mantissa
            // bit set gives 1.5f.
            return BinaryPrimitives.ReadSingleLittleEndian(bytes);
        }
        #endregion

        #region 文本
        /// <summary>
        /// 字节转大写16进制字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="offset">起始位置</param>
        /// <param name="length">长度</param>
        /// <param name="whiteSpace">字节之间是否以空格分隔</param>
        /// <returns></returns>
        public static string BytesToHexString(byte[] bytes, int offset, int length, bool whiteSpace)
        {
            // Convert.ToHexString yields uppercase text, two characters per byte, and throws when
            // offset and length exceed the array.
            var hex = Convert.ToHexString(bytes, offset, length);
            // With one byte or none there is nothing to separate.
            if (!whiteSpace || length <= 1)
            {
                return hex;
            }
            // Pairs are joined by one space each, so n bytes need 3n-1 characters. For example,
            // {0x0A, 0xFF, 0x10} gives "0A FF 10".
            var sb = new StringBuilder(length * 3);
            for (int i = 0; i < hex.Length; i += 2)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(hex, i, 2);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 字节转二进制位，每位一个字节（0或1），从第一个字节的最低位开始
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] BytesToBinary(byte[] bytes)
        {
            var result = new byte[bytes.Length * 8];
            for (int i = 0; i < result.Length; i++)
            {
                // Bit i comes from byte i/8, shifted right by i%8, lowest bit first. For example,
                // 0x82 yields 0,1,0,0,0,0,0,1.
                result[i] = (byte)((bytes[i / 8] >> (i % 8)) & 1);
            }
            return result;
        }
        #endregion
    }
}
