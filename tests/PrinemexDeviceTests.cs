using System;
using System.Collections.Generic;
using CardReader;
using Stubs;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// A scripted reader line: it records each frame written and hands back one queued reply per
    /// read, or nothing when none is queued.
    /// </summary>
    internal class ScriptedPort : IPrinemexPort
    {
        public readonly List<byte[]> Written = new List<byte[]>();
        public readonly Queue<byte[]> Replies = new Queue<byte[]>();

        public void Write(byte[] data, int offset, int count)
        {
            byte[] frame = new byte[count];
            Buffer.BlockCopy(data, offset, frame, 0, count);
            Written.Add(frame);
        }

        public int Read(byte[] data, int offset, int count)
        {
            if (Replies.Count == 0)
                return 0;
            byte[] reply = Replies.Dequeue();
            Buffer.BlockCopy(reply, 0, data, offset, reply.Length);
            return reply.Length;
        }
    }

    /// <summary>
    /// The rules of PRINEMEX_Device's frames and commands, over a scripted line.
    /// </summary>
    public class PrinemexDeviceTests
    {
        private readonly ScriptedPort port = new ScriptedPort();
        private readonly PRINEMEX_Device device;

        public PrinemexDeviceTests()
        {
            device = new PRINEMEX_Device(port);
        }

        /// <summary>
        /// A frame with head 0x50: a request, or the ACK of one.
        /// </summary>
        private static byte[] Frame(byte command, params byte[] data)
        {
            return ReaderDevice.Frame(0x50, command, data);
        }

        private static byte[] Nak(byte command, byte code)
        {
            return ReaderDevice.Frame(0xF0, command, code);
        }

        [Fact]
        public void RequestIsFramedWithXorAndTrueOnlyForTheAckOfItsCommand()
        {
            port.Replies.Enqueue(Frame(0x01));
            Assert.True(device.SetSpeed(PRINEMEX_Device.NFC_BAUDRATE.BAUDRATE_115200));
            Assert.Equal(new byte[] { 0x50, 0x00, 0x01, 0x01, 0x00, 0x50 }, port.Written[0]);

            Assert.False(device.Request(0x01, 0x00));
            port.Replies.Enqueue(Nak(0x01, 0xF4));
            Assert.False(device.Request(0x01, 0x00));
            port.Replies.Enqueue(Frame(0x02));
            Assert.False(device.Request(0x01, 0x00));
        }

        [Fact]
        public void IsTagPresentKeepsTheUidOfTheLastPoll()
        {
            port.Replies.Enqueue(Frame(0x22, 0x44, 0x00, 0x08, 0x04, 0xDE, 0xAD, 0x0B, 0xEF));
            Assert.True(device.IsTagPresent());
            Assert.Equal(new byte[] { 0x50, 0x00, 0x02, 0x22, 0x10, 0x26, 0x46 }, port.Written[0]);
            Assert.Equal("DEAD0BEF", device.TagUIDstring);
            byte[] uid;
            ushort atqa;
            byte sak;
            Assert.True(device.GetUID(out uid, out atqa, out sak));
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0x0B, 0xEF }, uid);
            Assert.Equal(0x0044, atqa);
            Assert.Equal(0x08, sak);

            port.Replies.Enqueue(Nak(0x22, 0xB1));
            Assert.False(device.IsTagPresent());
            Assert.Equal(string.Empty, device.TagUIDstring);
        }

        [Fact]
        public void BlockCommandsSendTheDocumentedLayout()
        {
            byte[] block = new byte[16];
            for (int i = 0; i < block.Length; i++)
                block[i] = (byte)(0xA0 + i);
            byte[] uid = { 0x11, 0x22, 0x33, 0x44 };
            byte[] key = { 1, 2, 3, 4, 5, 6 };

            port.Replies.Enqueue(Frame(0x17, block));
            byte[] read = new byte[18];
            Assert.True(device.ReadBlock(5, read, 2));
            Assert.Equal(block, new ArraySegment<byte>(read, 2, 16));
            Assert.Equal(Frame(0x17, 5), port.Written[0]);

            port.Replies.Enqueue(Frame(0x18));
            Assert.True(device.WriteBlock(5, block));
            byte[] writeData = new byte[17];
            writeData[0] = 5;
            block.CopyTo(writeData, 1);
            Assert.Equal(Frame(0x18, writeData), port.Written[1]);

            port.Replies.Enqueue(Frame(0x16));
            Assert.True(device.Authenticate(uid, 7, 'A', key));
            device.Authenticate(uid, 7, 'B', key);
            Assert.Equal(Frame(0x16, 0x60, 7, 0x11, 0x22, 0x33, 0x44, 1, 2, 3, 4, 5, 6), port.Written[2]);
            Assert.Equal(Frame(0x16, 0x61, 7, 0x11, 0x22, 0x33, 0x44, 1, 2, 3, 4, 5, 6), port.Written[3]);
        }

        [Fact]
        public void SetUidStopsAtTheFirstRefusalBeepSendsThreeAndKeyIgnoresSeparators()
        {
            port.Replies.Enqueue(Nak(0xC5, 0xF4));
            Assert.False(device.SetUID(new byte[] { 0xAB, 0xCD, 0xEF, 0x01 }));
            Assert.Single(port.Written);
            port.Replies.Enqueue(Frame(0xC5));
            port.Replies.Enqueue(Frame(0xC5));
            Assert.True(device.SetUID(new byte[] { 0xAB, 0xCD, 0xEF, 0x01 }));
            Assert.Equal(Frame(0xC5, 0x00, 0x51, 0x00, 0x02), port.Written[1]);
            Assert.Equal(Frame(0xC5, 0x00, 0x79, 0xAB, 0xCD, 0xEF), port.Written[2]);

            device.Beep();
            Assert.Equal(new[] { Frame(0x02, 0x02, 0x10), Frame(0x03, 0x02, 0x10), Frame(0x02, 0x02, 0x10) }, port.Written.GetRange(3, 3));

            Assert.Equal(new byte[] { 0xA0, 0xB1, 0xC2, 0xD3 }, device.KEY("A0-B1 C2:D3"));
        }
    }
}
