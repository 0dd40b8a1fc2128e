/*
 * Covers a remote-control listener answering commands sent by RemoteControlSender, and
 * FyNetStream, which reads typed fields from a byte buffer in a chosen byte order and can send
 * bytes on a socket it is given. The command test hosts the listener in a service context. The
 * stream test builds its input by hand, so every read has a known expected value.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using JalsaTor.Net.IOT.RemoteControl;
using Xunit;

namespace JalsaTor.Net.Tests
{
    public class RemoteControlAndStreamTests
    {
        [Fact]
        public void RemoteCommandsAreAnswered()
        {
            int port = TestNet.FreePort();
            var context = TestNet.Context();
            // The handler joins ID, command and parameter with '|', marks "fail" as an error and
            // returns null for "null".
            new RemoteControlListener(context, port, (stateObject, command) =>
            {
                if (command.Command == "null")
                {
                    return null;
                }
                var result = new RemoteResult { Data = $"{command.ID}|{command.Command}|{command.P}" };
                if (command.Command == "fail")
                {
                    result.SetError("msg");
                }
                return result;
            }).Start();
            context.Run();

            var ok = new RemoteControlSender().SendCommand("127.0.0.1", port, new RemoteCommand("1", "echo", "x"));
            Assert.Equal("1|echo|x", ok.Data);
            // Status comes back as a string: "0" on success, "1" after SetError.
            Assert.Equal("0", ok.Status);
            var failed = new RemoteControlSender().SendCommand("127.0.0.1", port, new RemoteCommand("2", "fail"));
            Assert.Equal("1", failed.Status);
            Assert.Equal("msg", failed.Error);
            // A null result from the handler still yields a success reply, with no data.
            var empty = new RemoteControlSender().SendCommand("127.0.0.1", port, new RemoteCommand("3", "null"));
            Assert.Equal("0", empty.Status);
            Assert.Null(empty.Data);
        }

        [Fact]
        public void StreamReadsFieldsInBothByteOrdersAndSendsOnItsSocket()
        {
            foreach (bool big in new[] { true, false })
            {
                //各字段按所选端序排列，其后为原样的字节
                var fields = new[] { BitConverter.GetBytes((short)-2), BitConverter.GetBytes((ushort)0xABCD), BitConverter.GetBytes(-3), BitConverter.GetBytes(0xDEADBEEF),
                    BitConverter.GetBytes(-4L), BitConverter.GetBytes(ulong.MaxValue - 1), BitConverter.GetBytes(2.5f) };
                // BitConverter gives host order, so reversing it yields big-endian on a
                // little-endian host; raw bytes for the hex, bit and compare reads follow, then
                // the int 9.
                var data = new byte[] { 0x7F }.Concat(fields.SelectMany(f => big ? f.Reverse() : f))
                    .Concat(new byte[] { 0x12, 0x34, 0x01, 0x00, 0x05, 0x00, 0x05 })
                    .Concat(big ? BitConverter.GetBytes(9).Reverse() : BitConverter.GetBytes(9)).ToArray();
                using var stream = new FyNetStream(big ? FyNetStream.FyStreamDataTypes.BigEndian : FyNetStream.FyStreamDataTypes.LittleEndian, data);

                Assert.Equal(0x7F, stream.GetByte());
                Assert.Equal(-2, stream.GetShort());
                Assert.Equal(0xABCD, stream.GetUShort());
                Assert.Equal(-3, stream.GetInt());
                Assert.Equal(0xDEADBEEFu, stream.GetUInt());
                Assert.Equal(-4L, stream.GetLong());
                Assert.Equal(ulong.MaxValue - 1, stream.GetULong());
                Assert.Equal(2.5f, stream.GetFloat());
                // Hex text follows the stream's byte order: 0x12 0x34 reads as 1234 little-endian
                // and 3412 big-endian.
                Assert.Equal(big ? "3412" : "1234", stream.GetHexString(2, false));
                // The byte 0x01 becomes eight bit values, lowest bit first.
                Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, stream.GetBinary(1));
                stream.SkipBytes(1);
                // Here the value read equals the first argument and the second comes back: 0x05
                // 0x00 reads as 0x0005 little-endian or 0x0500 big-endian, so -1 is returned;
                // GetInt(9, 0) repeats this with 9.
                Assert.Equal(-1, stream.GetShort(big ? (short)0x0500 : (short)0x0005, -1));
                Assert.Equal(5, stream.GetByte());
                Assert.Equal(0, stream.GetInt(9, 0));
                // Every byte has been read, so one more read throws.
                Assert.Throws<EndOfStreamException>(() => stream.GetByte());
                // ToString renders the whole buffer as uppercase hex, however much has been read.
                Assert.Equal(BitConverter.ToString(data).Replace("-", ""), stream.ToString());
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            using var peer = listener.AcceptSocket();
            listener.Stop();
            // Setting client gives SendData a socket; the peer reads the three bytes with a
            // 10-second timeout.
            using var sending = new FyNetStream(FyNetStream.FyStreamDataTypes.LittleEndian, new byte[0]) { client = client };
            sending.SendData(new byte[] { 1, 2, 3 });
            peer.ReceiveTimeout = 10000;
            Assert.Equal(new byte[] { 1, 2, 3 }, TestNet.ReadExactly(peer, 3));
        }
    }
}
