/*
 * Unit-tests the serial framing without a port. A helper builds application frames byte by byte
 * and hands them to a BTDPacket in one or more reads, the way the program's receive path does. The
 * bootloader test builds a byte-stuffed reply for bootPacket. Each case uses fresh BTDPacket and
 * bootPacket instances because both keep partial-frame state between calls, and the split-read
 * cases depend on that state. The CRC test pins BratevelCRC to a fixed check value, so the frames
 * built here carry the same checksum the program computes.
 */
using BTD200FirmwareUpdate;
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace BTD200FirmwareUpdate.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// A frame laid out as SerialFrame.SendMessage lays it out, from the sensor (address byte 0x20).
        /// </summary>
        private static byte[] Frame(int CommandId, byte MessageNumber, params byte[] Payload)
        {
            // Ten bytes of header and CRC surround the payload: two 0xFF preamble bytes, a
            // little-endian total length, the address, a little-endian command id, the message
            // number, then the CRC after the payload. For example, a 4-byte payload gives a
            // 14-byte frame with Frame[2] = 14 and Frame[3] = 0.
            byte[] Frame = new byte[Payload.Length + 10];
            Frame[0] = 0xFF; Frame[1] = 0xFF; Frame[2] = (byte)Frame.Length; Frame[3] = (byte)(Frame.Length >> 8);
            Frame[4] = 0x20; Frame[5] = (byte)CommandId; Frame[6] = (byte)(CommandId >> 8); Frame[7] = MessageNumber;
            Payload.CopyTo(Frame, 8);
            // The CRC covers every byte before it, the preamble included, and is stored low byte
            // first.
            ushort Crc = new BratevelCRC().MakeFcs(ref Frame, (uint)(Frame.Length - 2));
            Frame[Frame.Length - 2] = (byte)Crc; Frame[Frame.Length - 1] = (byte)(Crc >> 8);
            return Frame;
        }

        /// <summary>
        /// Feeds the buffers to one BTDPacket as SerialFrame.GotData does, returning what each frame gave.
        /// </summary>
        private static byte[][] Receive(BTDPacket Packet, params byte[][] Buffers)
        {
            var Frames = new System.Collections.Generic.List<byte[]>();
            foreach (byte[] Buffer in Buffers)
            {
                byte[] DispBytes = Buffer;
                int RxFrameIn = 0;
                // NewFrame advances RxFrameIn through the buffer and returns true once per frame,
                // with RxBytes null for a frame it rejects. A frame cut short by the end of one
                // buffer is completed from the next buffer given to the same Packet.
                while (Packet.NewFrame(ref DispBytes, ref RxFrameIn, out byte[] RxBytes, DateTime.UtcNow, out long RxQueuingTime))
                {
                    Frames.Add(RxBytes);
                }
                // Every byte of every read must be consumed, whether or not it ended a frame.
                Assert.Equal(Buffer.Length, RxFrameIn);
            }
            return Frames.ToArray();
        }

        [Fact]
        public void CrcMatchesTheCheckValue()
        {
            byte[] Data = Encoding.ASCII.GetBytes("123456789");
            // The length passed is the whole array, so all nine ASCII digits are checked.
            Assert.Equal(0x31C3, new BratevelCRC().MakeFcs(ref Data, (uint)Data.Length));
        }

        [Fact]
        public void WholeFrameComesOutAsSent()
        {
            byte[] Sent = Frame(0x0A00, 0x41, 2, 0, 0, 0);
            Assert.Equal(new[] { Sent }, Receive(new BTDPacket(null), Sent));
        }

        [Fact]
        public void FrameSplitOverTwoReadsIsJoined()
        {
            byte[] Sent = Frame(0x0200, 0x40, new byte[12]);
            // The first read ends inside the length field, so neither read alone holds a whole
            // frame, yet exactly one frame must come out.
            Assert.Equal(new[] { Sent }, Receive(new BTDPacket(null), Sent.Take(5).ToArray(), Sent.Skip(5).ToArray()));
        }

        [Fact]
        public void StrayBytesBeforeThePreambleAreSkipped()
        {
            byte[] Sent = Frame(0x2100, 0x00);
            // None of the stray bytes is 0xFF, so the search for the preamble passes over them.
            Assert.Equal(new[] { Sent }, Receive(new BTDPacket(null), new byte[] { 0x01, 0x07, 0x00, 0x04 }.Concat(Sent).ToArray()));
        }

        [Fact]
        public void BadFramesAreDroppedAndTheNextGoodOneFound()
        {
            byte[] Bad = Frame(0x0700, 0x42);
            // With no payload, index 8 is the low CRC byte, so flipping it makes the check fail.
            Bad[8] ^= 0xFF;
            // This preamble declares a total length of 5, below the 10 bytes that any frame built
            // by Frame has.
            byte[] Short = { 0xFF, 0xFF, 0x05, 0x00 };
            byte[] Good = Frame(0x0700, 0x43);
            // Each rejected frame still yields an entry, as null, ahead of the good frame.
            Assert.Equal(new[] { null, null, Good }, Receive(new BTDPacket(null), Bad.Concat(Short).Concat(Good).ToArray()));
        }

        [Fact]
        public void BootloaderReplySplitAfterAnEscapeOrSharingAReadIsFound()
        {
            // A verify reply whose sum, 0x00000110, puts 0x10 and 0x01 in the body, both escaped.
            byte[] Body = { 0x04, 0x00, 0x10, 0x01, 0x00, 0x00 };
            // The CRC is computed on the unescaped body and is then escaped along with it.
            ushort Crc = new BratevelCRC().MakeFcs(ref Body, (uint)Body.Length);
            // Every 0x01, 0x04 or 0x10 is prefixed with 0x10, and the whole is wrapped in 0x01 and
            // 0x04, so Sent begins 01 10 04 00 10 10 10 01.
            byte[] Sent = new byte[] { 0x01 }.Concat(Body.Concat(new[] { (byte)Crc, (byte)(Crc >> 8) })
                .SelectMany(b => (b == 0x01) || (b == 0x04) || (b == 0x10) ? new byte[] { 0x10, b } : new[] { b })).Concat(new byte[] { 0x04 }).ToArray();
            int Split = 7;   // 01, 10 04, 00, 10 10, 10 | 01: right after the escape of 0x01

            var Whole = new bootPacket();
            bool WholeValid = false; int Ptr = 0; byte[] Sent1 = Sent;
            Whole.BuildRxFrame(ref Sent1, ref Ptr, out byte[] WholeFrame, ref WholeValid);

            // Parts is reused for both halves so that the escape pending at the end of the first
            // read carries into the second.
            var Parts = new bootPacket();
            bool Valid = false; byte[] First = Sent.Take(Split).ToArray(), Second = Sent.Skip(Split).ToArray();
            Ptr = 0;
            Parts.BuildRxFrame(ref First, ref Ptr, out byte[] Frame1, ref Valid);
            // The first half ends on a lone escape byte and must not yield a valid frame.
            Assert.False(Valid);
            Ptr = 0;
            Parts.BuildRxFrame(ref Second, ref Ptr, out byte[] Frame2, ref Valid);

            Assert.True(WholeValid);
            Assert.True(Valid);
            // The decoded frame is the body followed by its two CRC bytes, with the markers and
            // escapes removed.
            Assert.Equal(Body.Concat(new[] { (byte)Crc, (byte)(Crc >> 8) }), WholeFrame);
            Assert.Equal(WholeFrame, Frame2);

            // Two replies in one read: the second call resumes where the first frame ended.
            byte[] Two = { 0x01, 0x02, 0x42, 0x20, 0x04, 0x01, 0x03, 0x00, 0x53, 0x55, 0x04 };
            var Both = new bootPacket();
            bool BothValid = false; Ptr = 0;
            Both.BuildRxFrame(ref Two, ref Ptr, out byte[] Erased, ref BothValid);
            // Ptr stops just past the first 0x04, at index 5, leaving the second reply unread.
            Assert.Equal(5, Ptr);
            // Valid is passed by reference, so it is cleared to let the second call's result be
            // judged on its own.
            BothValid = false;
            Both.BuildRxFrame(ref Two, ref Ptr, out byte[] Programmed, ref BothValid);
            Assert.Equal(new byte[] { 0x02, 0x42, 0x20 }, Erased);
            Assert.Equal(new byte[] { 0x03, 0x00, 0x53, 0x55 }, Programmed);
        }
    }
}
