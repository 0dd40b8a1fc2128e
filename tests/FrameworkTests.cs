/*
 * Unit tests for CSon and NumberConversion. They cover a round trip through ToBytesList and Parse
 * with every value kind, nested maps and nulls, and rejection of data cut short. They also check
 * byte conversions against worked little-endian values.
 */
using System;
using System.Collections.Generic;
using JalsaTor.Converter;
using JalsaTor.IO;
using Xunit;

namespace JalsaTor.Net.Tests
{
    public class FrameworkTests
    {
        [Fact]
        public void CSonRoundTripKeepsEveryKeyAndValueKind()
        {
            // 1 MiB of bytes from a fixed seed keeps runs repeatable and makes the length prefix
            // far exceed one byte's range.
            var big = new byte[1024 * 1024];
            new Random(1).NextBytes(big);
            var inner = new CSon(CSon.CSonTypes.OBJECT);
            inner.Add("name", "名称");
            // A null string is stored as the null node, so the key survives the round trip.
            inner.Add("none", (string)null);
            var root = new CSon(CSon.CSonTypes.CSDictionary);
            root.Add("bytes", big);
            root.Add("int", -7);
            root.Add("nullable", (int?)null);
            root.Add("long", 1L << 40);
            root.Add("inner", inner);
            root.Add("null", CSon.CSonObjectNull);
            // Passing null checks that ToBytesList creates the list.
            List<byte> list = null;
            root.ToBytesList(ref list);
            var data = list.ToArray();

            int pos = 0;
            var parsed = CSon.Parse(data.AsSpan(), ref pos, data.Length);

            // pos ending at the total length shows that Parse consumed every byte written.
            Assert.Equal(data.Length, pos);
            Assert.Equal(big, parsed["bytes"].BytesValue);
            Assert.Equal(-7, parsed["int"].IntValue);
            Assert.True(parsed["nullable"].IsCSonNull);
            // IntValue is null for a null node because its value is null.
            Assert.Null(parsed["nullable"].IntValue);
            Assert.Equal(1L << 40, parsed["long"].LongValue);
            Assert.Equal("名称", parsed["inner"]["name"].StringValue);
            Assert.True(parsed["inner"].IsContainKey("none"));
            Assert.Null(parsed["inner"]["none"].StringValue);
            Assert.True(parsed["null"].IsCSonNull);
            Assert.False(parsed.IsContainKey("missing"));
        }

        [Fact]
        public void CSonParseRejectsTruncatedData()
        {
            var root = new CSon(CSon.CSonTypes.CSDictionary);
            root.Add("text", "abcdef");
            List<byte> list = null;
            root.ToBytesList(ref list);
            int pos = 0;
            // The encoding is 24 bytes: tag, count, key length, "text", tag, string length and
            // "abcdef". Limiting it to 22 makes ReadBlock's slice run past the end, and
            // ArgumentOutOfRangeException derives from ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => CSon.Parse(list.ToArray().AsSpan(), ref pos, list.Count - 2));
        }

        [Fact]
        public void NumberConversionReadsLittleEndianHexAndBits()
        {
            Assert.Equal(-2, NumberConversion.BytesToShort(new byte[] { 0xFE, 0xFF }));
            Assert.Equal((ushort)0xABCD, NumberConversion.BytesToUShort(new byte[] { 0xCD, 0xAB }));
            Assert.Equal(0x12345678, NumberConversion.BytesToInt(new byte[] { 0x78, 0x56, 0x34, 0x12 }));
            Assert.Equal(0xDEADBEEFu, NumberConversion.BytesToUInt(new byte[] { 0xEF, 0xBE, 0xAD, 0xDE }));
            Assert.Equal(-2L, NumberConversion.BytesToLong(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }));
            Assert.Equal(0x0102030405060708UL, NumberConversion.BytesToULong(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }));
            Assert.Equal(1.5f, NumberConversion.BytesToFloat(new byte[] { 0, 0, 0xC0, 0x3F }));
            var bytes = new byte[] { 0x00, 0x0A, 0xFF, 0x10 };
            Assert.Equal("0AFF10", NumberConversion.BytesToHexString(bytes, 1, 3, false));
            Assert.Equal("0A FF 10", NumberConversion.BytesToHexString(bytes, 1, 3, true));
            // 0x01 sets only bit 0. 0x82 sets bits 1 and 7, hence 0,1,0,0,0,0,0,1 for the second
            // byte.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 },
                NumberConversion.BytesToBinary(new byte[] { 0x01, 0x82 }));
        }
    }
}
