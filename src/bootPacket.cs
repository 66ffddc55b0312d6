using System;

namespace BTD200FirmwareUpdate
{
    class bootPacket
    {
        private const int MaxPacketLen = 255;       // Maximum length of a received frame

        /// <summary>
        /// This count is kept between calls, so one frame may arrive across several DispBytes
        /// buffers.
        /// </summary>
        private int RxDataLen;                      // Number of bytes collected for the frame being built
        private Boolean Escaped = false;            // An escape byte 0x10 ended the last buffer: the next byte is data
        private Byte[] RxData = new byte[MaxPacketLen];

        private BratevelCRC CRCGen = new BratevelCRC();   // CRC Generator instance

        public bootPacket()
        {
        }
        ~bootPacket()
        {
        }

        // Build up an inbound (Rx) frame. The frames will have CRC16 appended at the end
        public void BuildRxFrame(ref Byte[] DispBytes, ref int Offset, out Byte[] FrameBytes, ref Boolean RxFrameValid)
        {
            UInt32 Crc;
            int DataLen = DispBytes.Length - Offset;
            int Loop = Offset;
            int Loop1;

            FrameBytes = null;
            // Nothing is read unless RxFrameValid is false on entry. Reading starts at Offset and
            // stops right after a valid frame; Offset is left there, so the next call reads the rest.
            while ((DataLen) > 0 && (RxFrameValid == false))
            {
                DataLen--;

                // Once 253 bytes are held, collection restarts, so an overlong frame is dropped
                // instead of overrunning RxData.
                if (RxDataLen >= (RxData.Length - 2))
                {
                    RxDataLen = 0;
                }

                // 0x01 starts a frame, 0x04 ends it, and 0x10 makes the next byte plain data, even
                // if it is one of these three.
                switch (DispBytes[Loop])
                {
                    case 0x01:
                        if (Escaped == true)
                        {
                            RxData[RxDataLen++] = DispBytes[Loop];
                            Escaped = false;
                        }
                        else
                        {
                            RxDataLen = 0;
                        }
                        break;
                    case 0x04:
                        if (Escaped == true)
                        {
                            RxData[RxDataLen++] = DispBytes[Loop];
                            Escaped = false;
                        }
                        else
                        {
                            if (RxDataLen > 1)
                            {
                                // The CRC is the last two bytes, low byte first. For example, 0x34
                                // then 0x12 gives 0x1234.
                                Crc = (UInt32)(RxData[RxDataLen - 2] & 0xff);
                                Crc |= ((UInt32)(RxData[RxDataLen - 1] << 8) & 0xff00);
                                if ((CRCGen.MakeFcs(ref RxData, (UInt32)(RxDataLen - 2)) == Crc))
                                {
                                    // A frame needs at least one byte besides the CRC. FrameBytes
                                    // keeps the two CRC bytes at its end.
                                    if (RxDataLen > 2)
                                    {
                                        RxFrameValid = true;

                                        FrameBytes = new byte[RxDataLen];
                                        for (Loop1 = 0; Loop1 < RxDataLen; Loop1++)
                                        {
                                            FrameBytes[Loop1] = RxData[Loop1];
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case 0x10:
                        if (Escaped == true)
                        {
                            RxData[RxDataLen++] = DispBytes[Loop];
                            Escaped = false;
                        }
                        else
                        {
                            Escaped = true;
                        }
                        break;
                    default:
                        RxData[RxDataLen++] = DispBytes[Loop];
                        Escaped = false;
                        break;
                }
                Loop++;
            }
            Offset = Loop;
        }
    }
}
