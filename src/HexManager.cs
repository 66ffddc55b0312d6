/*
 * Reads an Intel HEX file line by line, copies the bytes it places in a fixed flash window into an
 * in-memory image, and reports the aligned start, the length and a byte sum of that image. A
 * LoadHexFile overload must run first to record the path and count lines. ResetHexFilePointer then
 * opens a fresh reader on that path, and GetNextHexRecord pulls one decoded record at a time
 * through AsciiToHexArray. VerifyFlash drives that sequence, carries the extended address bases
 * between records and passes the filled range to CalculateVirtualCrcProgMem. The reader SR is the
 * state these calls share, and CloseHexFile or Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace BTD200FirmwareUpdate
{
    class HexManager : IDisposable
    {
        /// <summary>
        /// Holds one parsed record plus state that VerifyFlash carries across records: the two
        /// extended bases and the running Min/Max bounds.
        /// </summary>
        public struct T_HEX_RECORD
        {
            public byte RecDataLen;
            public uint Address;
            /// <summary>
            /// Exclusive end: the address one past the last byte of the highest in-window data
            /// record.
            /// </summary>
            public uint MaxAddress;
            public uint MinAddress;
            public byte RecType;
            public byte[] Data;
            public byte CheckSum;
            /// <summary>
            /// Base added to each data record offset; type 02 sets it and clears ExtLinAddress, and
            /// type 04 does the reverse, so at most one of the two is non-zero.
            /// </summary>
            public uint ExtSegAddress;
            public uint ExtLinAddress;
        };

        private String HexFilePath = "";
        public uint HexTotalLines;
        public uint HexCurrLineNo;
        private StreamReader SR;
        /// <summary>
        /// Static, so every HexManager shares one image; 5 MiB covers the 0xD0000-byte window from
        /// 0x08010000 to 0x080E0000, with room for a record that starts near its top.
        /// </summary>
        private static byte[] VirtualFlash = new byte[1024 * 1024 * 5];
        private static char[] Ascii = new char[1000];

        public HexManager()
        {
            HexFilePath = "";
            HexTotalLines = 0;
            HexCurrLineNo = 0;
            SR = null;
        }

        /// <summary>
        /// Checks that the file opens and counts its lines, blank ones included, into
        /// HexTotalLines; it records the path but keeps no reader open. Any exception is shown in a
        /// message box and gives false.
        /// </summary>
        public bool LoadHexFile(string loadPath)
        {
            if (loadPath != null)
            {
                try
                {
                    FileStream TempHexFile = new FileStream(loadPath, FileMode.Open, FileAccess.Read);
                    HexFilePath = loadPath;
                    HexTotalLines = 0;

                    using (StreamReader TmpStreamReader = new StreamReader(TempHexFile))
                    {
                        while (TmpStreamReader.ReadLine() != null)
                        {
                            HexTotalLines++;
                        }
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + exc.Message);
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        public bool LoadHexFile()
        {
            OpenFileDialog HexFileOpenDialog = new OpenFileDialog();

            HexFileOpenDialog.Filter = "Hex files (*.hex)|*.hex|All files (*.*)|*.*";
            // The index is one-based, so the dialog opens on the all-files filter.
            HexFileOpenDialog.FilterIndex = 2;
            HexFileOpenDialog.RestoreDirectory = true;

            if (HexFileOpenDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    Stream HexFileStream = HexFileOpenDialog.OpenFile();
                    HexFilePath = HexFileOpenDialog.FileName;
                    HexTotalLines = 0;

                    using (StreamReader TmpStreamReader = new StreamReader(HexFileStream))
                    {
                        while (TmpStreamReader.ReadLine() != null)
                        {
                            HexTotalLines++;
                        }
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + exc.Message);
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Needs a prior successful LoadHexFile, since it opens HexFilePath by name; reading
        /// restarts at the first line and HexCurrLineNo goes back to 0.
        /// </summary>
        public bool ResetHexFilePointer()
        {
            SR = new StreamReader(HexFilePath);
            if (SR != null)
            {
                SR.DiscardBufferedData();
                SR.BaseStream.Seek(0, SeekOrigin.Begin);
                HexCurrLineNo = 0;
            }
            return true;
        }

        /// <summary>
        /// Returns the decoded byte count of one record, or 0 at end of stream, on an empty line or on
        /// a bad prefix.
        /// HexRec is replaced by a new array.
        /// </summary>
        public UInt32 GetNextHexRecord(ref byte[] HexRec, UInt32 BuffLen)
        {
            int HexCount = 0;
            string SBuff = "";
            string ProcessedHexRec = "";   //Remove prefix from string
            if (SR == null)
            {
                return 0;
            }

            if (SR.EndOfStream == false)
            {
                SBuff = SR.ReadLine();

                Ascii = SBuff.ToCharArray();

                if ((Ascii.Length == 0) || (Ascii[0] != ':'))
                {
                    //Improper prefix. Invalid record.
                    return 0;
                }

                ProcessedHexRec = SBuff.Remove(0, 1);    //Remove first char from modified string.

                // The decoded bytes are laid out as length, address high, address low, type, data,
                // checksum; e.g. ":020000040801F2" gives 02 00 00 04 08 01 F2.
                HexCount = AsciiToHexArray(ProcessedHexRec, out HexRec);
                // Counts only lines that passed the prefix check.
                HexCurrLineNo++;
            }

            return (UInt32)HexCount;
        }

        /// <summary>
        /// Each pair of characters becomes one byte, e.g. "1F" gives 0x1F. An odd count makes the
        /// last Substring throw ArgumentOutOfRangeException, and a non-hex pair makes
        /// Convert.ToByte throw FormatException; GetNextHexRecord catches neither.
        /// </summary>
        private int AsciiToHexArray(String HexString, out byte[] bytes)
        {
            int numChars = HexString.Length;
            bytes = new byte[numChars / 2];

            for (int i = 0; i < numChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
            }

            return numChars / 2;
        }

        public void VerifyFlash(ref uint StartAddress, ref uint ProgLen, ref uint crc)
        {
            byte[] HexRec = new byte[255];
            T_HEX_RECORD HexData = new T_HEX_RECORD();
            int VirtualFlashIndex = 0;
            UInt32 HexAddress = 0;
            uint EndAddress=0;

            // Bytes that no record writes stay 0xFF, and they count in the sum when they fall
            // between Min and Max.
            for (int i = 0; i < VirtualFlash.Length; i++)
                VirtualFlash[i] = 0xFF;

            ResetHexFilePointer();

            HexData.MaxAddress = 0;
            HexData.MinAddress = 0xFFFFFFFF;

            // The loop stops at the first return of 0, so an empty line or a line without ':' ends
            // the scan just as end of file does.
            while (GetNextHexRecord(ref HexRec, 255) != 0)
            {
                // The checksum byte after the data is neither copied nor checked.
                HexData.RecDataLen = HexRec[0];
                HexData.RecType = HexRec[3];
                HexData.Data = new byte[HexData.RecDataLen];
                Buffer.BlockCopy(HexRec, 4, HexData.Data, 0, HexData.RecDataLen);

                switch (HexData.RecType)
                {
                    case 0:
                        {
                            // The 16-bit offset from bytes 1 and 2 plus the active base; e.g. base
                            // 0x08010000 and offset 0x0100 give 0x08010100.
                            HexData.Address = (UInt16)((HexRec[1] << 8) & 0xFF00 | (HexRec[2] & 0xFF));
                            HexData.Address &= 0xFFFF;
                            HexData.Address += HexData.ExtLinAddress + HexData.ExtSegAddress;

                            HexAddress = HexData.Address;

                            // Records outside the window are skipped and change neither the image
                            // nor the bounds.
                            if ((HexAddress >= 0x08010000) && (HexAddress < 0x080E0000))
                            {
                                if (HexData.MaxAddress < HexAddress + HexData.RecDataLen)
                                {
                                    HexData.MaxAddress = HexAddress + HexData.RecDataLen;
                                }
                                if (HexData.MinAddress > HexAddress)
                                {
                                    HexData.MinAddress = HexAddress;
                                }

                                // The image index is the distance from the window start, so
                                // 0x08010100 lands at index 256.
                                VirtualFlashIndex = (int)(HexAddress - 0x08010000);


                                Buffer.BlockCopy(HexData.Data, 0, VirtualFlash, VirtualFlashIndex, HexData.RecDataLen);

                            }

                            break;
                        }

                    case 0x02:
                        {
                            // The two data bytes form a segment value shifted left by 4 within 20
                            // bits, e.g. data 12 34 gives 0x12340.
                            HexData.ExtSegAddress = (UInt32)((HexData.Data[0] << 12) & 0xFF000 | (HexData.Data[1] << 4) & 0xFF0);
                            HexData.ExtLinAddress = 0;
                            break;
                        }

                    case 0x04:
                        {
                            // The two data bytes become the upper 16 bits, e.g. 08 01 gives
                            // 0x08010000.
                            HexData.ExtLinAddress = (UInt32)((HexData.Data[0] << 24) & 0xFF000000 | (HexData.Data[1] << 16) & 0xFF0000);
                            HexData.ExtSegAddress = 0;
                            break;
                        }
                    default:
                        {
                            // Any other type, end of file (01) included, clears both bases, so
                            // later data records use plain 16-bit offsets.
                            HexData.ExtSegAddress = 0;
                            HexData.ExtLinAddress = 0;
                            break;
                        }

                }
            }

            // Min rounds down and Max rounds up to a multiple of 4; e.g. Min 0x08010002 becomes
            // 0x08010000, and Max 0x0801001E gets (4 - 2) % 4 = 2 added to reach 0x08010020, while
            // an already aligned Max gets (4 - 0) % 4 = 0.
            HexData.MinAddress -= (HexData.MinAddress % 4);      //align to 4-byte boundary.
            HexData.MaxAddress += (4 - HexData.MaxAddress % 4) % 4;      //align to 4-byte boundary.


            // With no record in the window, Min aligns to 0xFFFFFFFC and Max stays 0, so ProgLen
            // wraps to 4, and the start lies past VirtualFlash, so the sum is 0.
            ProgLen = HexData.MaxAddress - HexData.MinAddress;
            StartAddress = HexData.MinAddress;

            // The sum runs over ProgLen bytes of VirtualFlash from the index of StartAddress.
            EndAddress = StartAddress - 0x08010000 + ProgLen;
            crc = CalculateVirtualCrcProgMem(StartAddress - 0x08010000, EndAddress);
        }

        /// <summary>
        /// Adds image bytes from start up to but not including end into a 32-bit sum; the length
        /// check stops at the end of the image whatever end is.
        /// </summary>
        private uint CalculateVirtualCrcProgMem(uint start, uint end)
        {
            uint CalculatedCrc = 0;

            for (uint i = start; (i < end) && (i < VirtualFlash.Length); i++)
            {
                CalculatedCrc += VirtualFlash[i];
            }

            return CalculatedCrc;
        }

        /// <summary>
        /// Disposes the reader and sets SR to null, after which GetNextHexRecord returns 0 until
        /// ResetHexFilePointer runs again. A failure during disposal is shown in a message box, and
        /// SR is still cleared.
        /// </summary>
        public void CloseHexFile()
        {
            if (SR != null)
            {
                try
                {
                    SR.DiscardBufferedData();
                    SR.Dispose();
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error: Could not dispose of SR: " + exc.Message);
                }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    SR = null;
                }
            }
        }

        /// <summary>
        /// Only the disposing path closes the reader, and SR is left non-null here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && SR != null)
            {
                SR.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
