using System;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// CRC-16/CCITT that guards the bootloader and protocol frames: polynomial 0x1021, initial
    /// value 0x0000, not reflected, no final XOR. ASCII "123456789" gives 0x31C3.
    /// </summary>
    public class BratevelCRC
    {
        /// <summary>
        /// Makes the frame check sequence over data[0] to data[length - 1].
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="length">The number of bytes to cover.</param>
        /// <returns>The CRC.</returns>
        public ushort MakeFcs(ref byte[] data, UInt32 length)
        {
            ushort crc = 0;

            for (UInt32 i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 0x8000) != 0) ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
