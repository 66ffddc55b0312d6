using BRATEVEL.BTD200_Common;
using System;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Receiving side of the frames SerialFrame.SendMessage builds: preamble FF FF, length low and
    /// high counting the whole frame, address, command id low and high, message number, payload,
    /// and a CRC, low byte first, over every byte before it.
    /// </summary>
    public class BTDPacket
    {
        /// <summary>
        /// The shortest frame: preamble, length, address, command id, message number and CRC.
        /// </summary>
        private const int MinFrameLength = 10;

        /// <summary>
        /// The debug log file for dropped frames, or null.
        /// </summary>
        private readonly DebugLogFile debugLogFile;

        /// <summary>
        /// The CRC generator.
        /// </summary>
        private readonly BratevelCRC crcGen = new BratevelCRC();

        /// <summary>
        /// The frame being built. It holds the four header bytes until the length is known.
        /// </summary>
        private byte[] rxData = new byte[4];

        /// <summary>
        /// The number of bytes of the frame held so far. It is kept between calls, so a frame may
        /// arrive across several buffers.
        /// </summary>
        private int rxDataLen = 0;

        /// <summary>
        /// The number of bytes of the received stream taken so far.
        /// </summary>
        private long streamPosition = 0;

        /// <summary>
        /// The stream position of the first byte of the frame being built.
        /// </summary>
        private long frameStart = 0;

        /// <summary>
        /// The time of the call that brought the first byte of the frame being built.
        /// </summary>
        private DateTime frameStartTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="BTDPacket"/> class.
        /// </summary>
        /// <param name="PacketDebugLogFile">The debug log file for dropped frames, or null.</param>
        public BTDPacket(DebugLogFile PacketDebugLogFile)
        {
            debugLogFile = PacketDebugLogFile;
        }

        /// <summary>
        /// Scans DispBytes from RxFrameIn for the next frame, moving RxFrameIn on.
        /// </summary>
        /// <param name="DispBytes">The received bytes.</param>
        /// <param name="RxFrameIn">The index of the next byte to scan.</param>
        /// <param name="RxBytes">The whole frame, preamble to CRC, or null where a bad frame was dropped.</param>
        /// <param name="CurTime">The time the bytes were received.</param>
        /// <param name="RxQueuingTime">Milliseconds from the frame's first byte to its last.</param>
        /// <returns><c>false</c> once every byte is used; <c>true</c> when a frame ended, good or dropped.</returns>
        public bool NewFrame(ref byte[] DispBytes, ref int RxFrameIn, out byte[] RxBytes, DateTime CurTime, out long RxQueuingTime)
        {
            RxBytes = null;
            RxQueuingTime = 0;

            while (RxFrameIn < DispBytes.Length)
            {
                byte RxByte = DispBytes[RxFrameIn++];
                streamPosition++;

                // Bytes before a preamble are skipped.
                if ((rxDataLen < 2) && (RxByte != 0xFF))
                {
                    rxDataLen = 0;
                    continue;
                }

                if (rxDataLen == 0)
                {
                    frameStart = streamPosition - 1;
                    frameStartTime = CurTime;
                }

                rxData[rxDataLen++] = RxByte;

                if (rxDataLen == 4)
                {
                    int FrameLength = rxData[2] | (rxData[3] << 8);
                    if (FrameLength < MinFrameLength)
                    {
                        DropFrame("Frame dropped, length " + FrameLength.ToString() + " under " + MinFrameLength.ToString());
                        return true;
                    }

                    Array.Resize(ref rxData, FrameLength);
                }
                else if ((rxDataLen > 4) && (rxDataLen == rxData.Length))
                {
                    ushort RxCrc = (ushort)(rxData[rxDataLen - 2] | (rxData[rxDataLen - 1] << 8));
                    if (crcGen.MakeFcs(ref rxData, (UInt32)(rxDataLen - 2)) != RxCrc)
                    {
                        DropFrame("Frame dropped, CRC error");
                        return true;
                    }

                    RxBytes = rxData;
                    RxQueuingTime = (long)(CurTime - frameStartTime).TotalMilliseconds;
                    rxData = new byte[4];
                    rxDataLen = 0;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops the frame being built and logs it at its position in the received stream.
        /// </summary>
        /// <param name="Message">The message.</param>
        private void DropFrame(string Message)
        {
            debugLogFile?.Write(frameStart, Message);
            rxData = new byte[4];
            rxDataLen = 0;
        }
    }
}
