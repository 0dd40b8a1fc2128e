/*
 * Represents a typed value tree used as LSTP's binary payload. Each node holds a type tag and a
 * byte array, string, int, long or string-keyed map of child nodes, with one shared instance for
 * null. Add overloads wrap plain values in nodes and store them in a map node. ToBytesList writes
 * a node and its children depth-first into one list, and Parse reads them back recursively,
 * sharing a position that each step advances. Using the indexer or Add on a non-map node throws
 * InvalidOperationException, while IsContainKey just returns false.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace JalsaTor.IO
{
    /// <summary>
    /// 自描述的二进制数据，LSTP的传输格式。
    /// 编码：类型(1字节)+内容；字节集与字符串为长度(int32小端)+数据，int为4字节，long为8字节（小端），
    /// 键值表为项数(int32)+逐项[键长度(int32)+键(UTF8)+值]
    /// </summary>
    public class CSon
    {
        #region 类型
        /// <summary>
        /// 数据类型
        /// </summary>
        public enum CSonTypes : byte
        {
            /// <summary>
            /// 空值
            /// </summary>
            CSNull,
            /// <summary>
            /// 字节集
            /// </summary>
            CSBytes,
            /// <summary>
            /// 字符串
            /// </summary>
            CSString,
            /// <summary>
            /// 32位整数
            /// </summary>
            CSInt,
            /// <summary>
            /// 64位整数
            /// </summary>
            CSLong,
            /// <summary>
            /// 键值表
            /// </summary>
            CSDictionary,
            /// <summary>
            /// 对象（键值表）
            /// </summary>
            OBJECT
        }
        #endregion

        #region 构造方法
        /// <summary>
        /// 以指定类型创建，键值表类型创建空表
        /// </summary>
        /// <param name="type"></param>
        public CSon(CSonTypes type)
        {
            _type = type;
            // Both map tags start with an empty map; any other tag leaves the value null.
            if (type == CSonTypes.CSDictionary || type == CSonTypes.OBJECT)
            {
                _value = new Dictionary<string, CSon>();
            }
        }

        /// <summary>
        /// Pairs a tag with its value. ToBytesList switches on the value's runtime type, so the two
        /// must agree, for example CSInt with a boxed int.
        /// </summary>
        private CSon(CSonTypes type, object value)
        {
            _type = type;
            _value = value;
        }

        /// <summary>
        /// 字节集转为CSon
        /// </summary>
        /// <param name="value"></param>
        public static implicit operator CSon(byte[] value)
        {
            // A null array becomes the shared null node rather than a bytes node with no value.
            return value == null ? CSonObjectNull : new CSon(CSonTypes.CSBytes, value);
        }
        #endregion

        #region 公共属性
        /// <summary>
        /// 空值
        /// </summary>
        public static CSon CSonObjectNull { get; } = new CSon(CSonTypes.CSNull);

        /// <summary>
        /// 是否为空值
        /// </summary>
        public bool IsCSonNull => _type == CSonTypes.CSNull;

        /// <summary>
        /// 按键取值，键不存在时为null
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public CSon this[string key] => Map.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// 字节集值
        /// </summary>
        public byte[] BytesValue => _value as byte[];

        /// <summary>
        /// 字符串值
        /// </summary>
        public string StringValue => _value as string;

        /// <summary>
        /// 整数值，非整数为null
        /// </summary>
        public int? IntValue => _value is int || _value is long ? Convert.ToInt32(_value) : null;

        /// <summary>
        /// 长整数值，非整数为null
        /// </summary>
        public long? LongValue => _value is int || _value is long ? Convert.ToInt64(_value) : null;
        #endregion

        #region 公共方法
        /// <summary>
        /// 是否包含键
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool IsContainKey(string key)
        {
            return _value is Dictionary<string, CSon> map && map.ContainsKey(key);
        }

        /// <summary>
        /// 添加字节集，null存为空值
        /// </summary>
        public void Add(string key, byte[] value)
        {
            Add(key, (CSon)value);
        }

        /// <summary>
        /// 添加字符串，null存为空值
        /// </summary>
        public void Add(string key, string value)
        {
            Add(key, value == null ? CSonObjectNull : new CSon(CSonTypes.CSString, value));
        }

        /// <summary>
        /// 添加整数
        /// </summary>
        public void Add(string key, int value)
        {
            Add(key, new CSon(CSonTypes.CSInt, value));
        }

        /// <summary>
        /// 添加可空整数，null存为空值
        /// </summary>
        public void Add(string key, int? value)
        {
            Add(key, value.HasValue ? new CSon(CSonTypes.CSInt, value.Value) : CSonObjectNull);
        }

        /// <summary>
        /// 添加长整数
        /// </summary>
        public void Add(string key, long value)
        {
            Add(key, new CSon(CSonTypes.CSLong, value));
        }

        /// <summary>
        /// 添加CSon，同名键被替换
        /// </summary>
        public void Add(string key, CSon value)
        {
            // Indexer assignment replaces an existing key, and null becomes the shared null node.
            // So every stored child is non-null when ToBytesList recurses into it.
            Map[key] = value ?? CSonObjectNull;
        }

        /// <summary>
        /// 编码并追加到字节列表，列表为null时新建
        /// </summary>
        /// <param name="bytes"></param>
        public void ToBytesList(ref List<byte> bytes)
        {
            // The ref parameter lets the caller pass null and receive the list created here.
            // Nested calls append to the same list.
            bytes = bytes ?? new List<byte>();
            // The tag byte always comes first. A null node writes only this byte, since a null
            // value matches no case below.
            bytes.Add((byte)_type);
            switch (_value)
            {
                // For example, a bytes node holding {1, 2, 3} writes tag byte 1, a 4-byte length
                // of 3 and the 3 bytes, 8 bytes in all.
                case byte[] data:
                    bytes.AddRange(BitConverter.GetBytes(data.Length));
                    bytes.AddRange(data);
                    break;
                case string text:
                    // The length prefix counts UTF-8 bytes, not characters: "名称" is 2 characters
                    // but 6 bytes.
                    var textBytes = Encoding.UTF8.GetBytes(text);
                    bytes.AddRange(BitConverter.GetBytes(textBytes.Length));
                    bytes.AddRange(textBytes);
                    break;
                case int number:
                    bytes.AddRange(BitConverter.GetBytes(number));
                    break;
                case long number:
                    bytes.AddRange(BitConverter.GetBytes(number));
                    break;
                // Entries follow the map's enumeration order. Parse rebuilds the map by key, so it
                // does not depend on that order.
                case Dictionary<string, CSon> map:
                    bytes.AddRange(BitConverter.GetBytes(map.Count));
                    foreach (var item in map)
                    {
                        var keyBytes = Encoding.UTF8.GetBytes(item.Key);
                        bytes.AddRange(BitConverter.GetBytes(keyBytes.Length));
                        bytes.AddRange(keyBytes);
                        item.Value.ToBytesList(ref bytes);
                    }
                    break;
            }
        }

        /// <summary>
        /// 从pos处解析一个CSon，pos移到其后
        /// </summary>
        /// <param name="span"></param>
        /// <param name="pos">起始位置</param>
        /// <param name="length">数据总长度</param>
        /// <returns></returns>
        public static CSon Parse(ReadOnlySpan<byte> span, ref int pos, int length)
        {
            // Limiting the span to length makes any read past it throw
            // ArgumentOutOfRangeException, even when the buffer holds more.
            span = span.Slice(0, length);
            // The tag is read and pos advanced before dispatch, so pos must be below length on
            // entry.
            var type = (CSonTypes)span[pos++];
            switch (type)
            {
                case CSonTypes.CSNull:
                    return CSonObjectNull;
                case CSonTypes.CSBytes:
                    // ToArray copies the block, so the node owns its bytes apart from the caller's
                    // buffer.
                    return new CSon(type, ReadBlock(span, ref pos).ToArray());
                case CSonTypes.CSString:
                    return new CSon(type, Encoding.UTF8.GetString(ReadBlock(span, ref pos)));
                case CSonTypes.CSInt:
                    // pos moves first and the value is read from the 4 bytes just skipped. If the
                    // slice throws, pos has already moved.
                    pos += 4;
                    return new CSon(type, BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos - 4, 4)));
                case CSonTypes.CSLong:
                    pos += 8;
                    return new CSon(type, BinaryPrimitives.ReadInt64LittleEndian(span.Slice(pos - 8, 8)));
                case CSonTypes.CSDictionary:
                case CSonTypes.OBJECT:
                    var result = new CSon(type);
                    // A negative count skips the loop and yields an empty map.
                    int count = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos, 4));
                    pos += 4;
                    for (int i = 0; i < count; i++)
                    {
                        var key = Encoding.UTF8.GetString(ReadBlock(span, ref pos));
                        // The child parse reuses pos, so afterwards pos stands at the next key. A
                        // repeated key replaces the earlier value.
                        result.Add(key, Parse(span, ref pos, length));
                    }
                    return result;
                default:
                    throw new FormatException("未知的CSon类型:" + (int)type);
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 键值表，非键值表时引发异常
        /// </summary>
        private Dictionary<string, CSon> Map => _value as Dictionary<string, CSon> ?? throw new InvalidOperationException("CSon不是键值表~");

        /// <summary>
        /// 读取长度+数据块
        /// </summary>
        private static ReadOnlySpan<byte> ReadBlock(ReadOnlySpan<byte> span, ref int pos)
        {
            // For example, length 6 read at pos 10 gives the block at 14..19 and leaves pos at 20.
            // A negative or too large length makes Slice throw.
            int len = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(pos, 4));
            var block = span.Slice(pos + 4, len);
            pos += 4 + len;
            return block;
        }

        private readonly CSonTypes _type;
        /// <summary>
        /// This is null for a null node, otherwise a byte[], string, boxed int or long, or
        /// Dictionary&lt;string, CSon&gt;.
        /// </summary>
        private readonly object _value;
        #endregion
    }
}
