// Stand-in for the BTD-200 sensor. A console program that speaks the sensor's side of the serial link
// through its standard input and output, which socat joins to a pseudo-terminal at /dev/ttyUSB0. It
// keeps its own state (mode, sampling flag, parameters, a flash image, its version), computes every
// answer from what it receives, and logs each frame it takes and sends to standard error.
// Options: --version a.b.c.d (the firmware version it reports, default 2.0.0.0), --bootloader (start
// in the bootloader).
using BTD200FirmwareUpdate;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BTD200Sensor
{
    /// <summary>
    /// The sensor: application mode speaks the protocol frames, bootloader mode the bootloader frames.
    /// </summary>
    public static class Sensor
    {
        /// <summary>
        /// Address byte of the sensor's frames: destination 1 (the program), source 0 (the sensor).
        /// </summary>
        private const byte OurAddressByte = 0x20;

        /// <summary>
        /// The flash image covers 0x08000000 to 0x08100000.
        /// </summary>
        private const uint FlashBase = 0x08000000;

        private static readonly BratevelCRC crcGen = new BratevelCRC();
        private static readonly BTDPacket appFrames = new BTDPacket(null);
        private static readonly byte[] flash = Enumerable.Repeat((byte)0xFF, 0x100000).ToArray();
        private static readonly Dictionary<int, long> parameters = new Dictionary<int, long>();
        private static Dictionary<int, long> keptParameters = new Dictionary<int, long>();
        private static readonly List<byte> bootFrame = new List<byte>();
        private static byte[] version = { 2, 0, 0, 0 };
        private static Stream output;
        private static bool inBootloader, bootFrameStarted, bootEscaped, sampling = true, connectAccepted, readProtected;
        private static int ourSeqNo;

        /// <summary>
        /// Reads standard input until it ends, answering each frame on standard output.
        /// </summary>
        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--bootloader") inBootloader = true;
                else if ((args[i] == "--version") && (i + 1 < args.Length)) version = args[++i].Split('.').Select(byte.Parse).ToArray();
            }
            Log("Started in " + (inBootloader ? "bootloader" : "application") + ", version " + string.Join(".", version));
            Stream input = Console.OpenStandardInput();
            output = Console.OpenStandardOutput();
            byte[] buffer = new byte[4096];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (inBootloader) TakeBootloaderByte(buffer[i]);
                    else TakeApplicationByte(buffer[i]);
                }
            }
        }

        /// <summary>
        /// Writes a line to the log, standard error.
        /// </summary>
        private static void Log(string Message)
        {
            Console.Error.WriteLine("sensor: " + Message);
        }

        #region application mode
        /// <summary>
        /// Takes one byte of a protocol frame; a frame with a good CRC is answered.
        /// </summary>
        private static void TakeApplicationByte(byte RxByte)
        {
            byte[] Bytes = { RxByte };
            int Index = 0;
            while (appFrames.NewFrame(ref Bytes, ref Index, out byte[] Frame, DateTime.UtcNow, out long QueuingTime))
            {
                if (Frame != null) AnswerApplicationFrame(Frame);
            }
        }

        /// <summary>
        /// Acts on a protocol frame from the program and answers it.
        /// </summary>
        private static void AnswerApplicationFrame(byte[] Frame)
        {
            int CommandId = Frame[5] | (Frame[6] << 8);
            byte MessageNumber = Frame[7];
            byte[] Payload = Frame.Skip(8).Take(Frame.Length - 10).ToArray();
            Log("RX " + CommandId.ToString("X4") + " " + MessageNumber.ToString("X2") + ": " + BitConverter.ToString(Frame));
            switch (CommandId)
            {
                case 0x0034:    // connect: accept, then connect the other way
                    connectAccepted = false;
                    ourSeqNo = 0;
                    SendFrame(0x2200, MessageNumber, new byte[0]);
                    SendFrame(0x2100, OurMessageNumber(), new byte[0]);
                    break;
                case 0x0033:    // our connect accepted: both ways are up
                    if (!connectAccepted)
                    {
                        connectAccepted = true;
                        Log("Connected");
                        SendFrame(0x0100, OurMessageNumber(), new byte[] { 1, 0 });
                    }
                    break;
                case 0x0002:
                    Log("Status answer for module " + Payload[2]);
                    break;
                case 0x0003:
                    byte[] Status = new byte[12];
                    Status[10] = (byte)(sampling ? 1 : 0);  // frame byte 18: the mode
                    SendFrame(0x0200, MessageNumber, Status);
                    break;
                case 0x000C:
                    byte[] Info = new byte[28];
                    version.CopyTo(Info, 0);
                    System.Text.Encoding.ASCII.GetBytes("BTD-200").CopyTo(Info, 4);
                    System.Text.Encoding.ASCII.GetBytes("SN0000012345").CopyTo(Info, 16);
                    SendFrame(0x0A00, MessageNumber, Info);
                    break;
                case 0x0006:
                case 0x0007:
                    sampling = (CommandId == 0x0007);
                    Log(sampling ? "Sampling started" : "Sampling stopped");
                    SendFrame(0x0700, MessageNumber, new byte[0]);
                    break;
                case 0x000F:
                    long Value = 0;
                    for (int i = Payload[1] - 1; i >= 0; i--) Value = (Value << 8) | Payload[2 + i];
                    parameters[Payload[0]] = Value;
                    Log("Parameter " + Payload[0] + " set to " + Value);
                    SendFrame(0x0700, MessageNumber, new byte[0]);
                    break;
                case 0x0010:
                    keptParameters = new Dictionary<int, long>(parameters);
                    Log("NVOK: parameters kept: " + string.Join(", ", keptParameters.Select(p => p.Key + "=" + p.Value)));
                    SendFrame(0x0700, MessageNumber, new byte[0]);
                    break;
                case 0x000D:
                    connectAccepted = false;
                    parameters.Clear();
                    foreach (var p in keptParameters) parameters[p.Key] = p.Value;
                    Log("Reset: connection dropped, parameters " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
                    break;
                case 0x001F:
                    connectAccepted = false;
                    inBootloader = true;
                    Log("Entered bootloader");
                    break;
                default:
                    Log("Ignored " + CommandId.ToString("X4"));
                    break;
            }
        }

        /// <summary>
        /// The message number of the sensor's own next command: command source 0x00 and its sequence.
        /// </summary>
        private static byte OurMessageNumber()
        {
            byte MessageNumber = (byte)(ourSeqNo & 0x3F);
            ourSeqNo++;
            return MessageNumber;
        }

        /// <summary>
        /// Sends a protocol frame laid out as SerialFrame.SendMessage lays it out.
        /// </summary>
        private static void SendFrame(int CommandId, byte MessageNumber, byte[] Payload)
        {
            byte[] Frame = new byte[Payload.Length + 10];
            Frame[0] = 0xFF;
            Frame[1] = 0xFF;
            Frame[2] = (byte)Frame.Length;
            Frame[3] = (byte)(Frame.Length >> 8);
            Frame[4] = OurAddressByte;
            Frame[5] = (byte)CommandId;
            Frame[6] = (byte)(CommandId >> 8);
            Frame[7] = MessageNumber;
            Payload.CopyTo(Frame, 8);
            ushort Crc = crcGen.MakeFcs(ref Frame, (uint)(Frame.Length - 2));
            Frame[Frame.Length - 2] = (byte)Crc;
            Frame[Frame.Length - 1] = (byte)(Crc >> 8);
            Log("TX " + CommandId.ToString("X4") + " " + MessageNumber.ToString("X2") + ": " + BitConverter.ToString(Frame));
            output.Write(Frame, 0, Frame.Length);
            output.Flush();
        }
        #endregion

        #region bootloader mode
        /// <summary>
        /// Takes one byte of a bootloader frame: 01 starts it, 04 ends it, 10 makes the next byte data.
        /// </summary>
        private static void TakeBootloaderByte(byte RxByte)
        {
            if (bootEscaped)
            {
                bootEscaped = false;
                bootFrame.Add(RxByte);
            }
            else if (RxByte == 0x01)
            {
                bootFrameStarted = true;
                bootFrame.Clear();
            }
            else if (!bootFrameStarted)
            {
                // bytes outside a frame are skipped
            }
            else if (RxByte == 0x10)
            {
                bootEscaped = true;
            }
            else if (RxByte == 0x04)
            {
                bootFrameStarted = false;
                byte[] Body = bootFrame.ToArray();
                if ((Body.Length > 2) && (crcGen.MakeFcs(ref Body, (uint)(Body.Length - 2)) == (Body[Body.Length - 2] | (Body[Body.Length - 1] << 8))))
                {
                    AnswerBootloaderCommand(Body.Take(Body.Length - 2).ToArray());
                }
                else
                {
                    Log("Bootloader frame dropped: " + BitConverter.ToString(Body));
                }
            }
            else
            {
                bootFrame.Add(RxByte);
            }
        }

        /// <summary>
        /// Acts on a bootloader command and answers it.
        /// </summary>
        private static void AnswerBootloaderCommand(byte[] Command)
        {
            Log("BOOT RX " + Command[0].ToString("X2") + ", " + Command.Length + " bytes");
            switch (Command[0])
            {
                case 0x01:  // bootloader version 1.0, main and shadow flash good
                    SendBootloaderFrame(0x01, 1, 0, 0x00, 0x00);
                    break;
                case 0x02:
                    for (int i = 0; i < flash.Length; i++) flash[i] = 0xFF;
                    Log("Flash erased");
                    SendBootloaderFrame(0x02);
                    break;
                case 0x03:
                    SendBootloaderFrame(0x03, ProgramRecords(Command));
                    break;
                case 0x04:
                    uint Start = BitConverter.ToUInt32(Command, 1), Length = BitConverter.ToUInt32(Command, 5);
                    uint Sum = 0;
                    for (uint a = Start; a != Start + Length; a++) Sum += ((a >= FlashBase) && (a - FlashBase < flash.Length)) ? flash[a - FlashBase] : (byte)0xFF;
                    Log("Verify from " + Start.ToString("X8") + ", " + Length + " bytes: sum " + Sum.ToString("X8"));
                    SendBootloaderFrame(0x04, 0x00, (byte)Sum, (byte)(Sum >> 8), (byte)(Sum >> 16), (byte)(Sum >> 24));
                    break;
                case 0x06:
                    readProtected = true;
                    Log("Read protection set");
                    SendBootloaderFrame(0x06);
                    break;
                case 0x07:
                    SendBootloaderFrame(0x07, 0x00);
                    inBootloader = false;
                    Log("Running application, version " + string.Join(".", version) + (readProtected ? ", read protected" : ""));
                    break;
                default:
                    Log("Ignored bootloader command " + Command[0].ToString("X2"));
                    break;
            }
        }

        private static uint extendedAddress;

        /// <summary>
        /// Writes the hex records of a 0x03 command into the flash: length, address high and low,
        /// type, data and checksum each. Returns 0 when every record was good.
        /// </summary>
        private static byte ProgramRecords(byte[] Command)
        {
            byte Status = 0;
            int Index = 1;
            while (Index < Command.Length)
            {
                int Length = Command[Index];
                if (Index + Length + 5 > Command.Length)
                {
                    Log("Record cut short at byte " + Index);
                    return 1;
                }
                byte[] Record = Command.Skip(Index).Take(Length + 5).ToArray();
                Index += Length + 5;
                if ((byte)Record.Sum(b => b) != 0)
                {
                    Log("Record checksum error: " + BitConverter.ToString(Record));
                    Status = 1;
                    continue;
                }
                uint Offset = (uint)((Record[1] << 8) | Record[2]);
                switch (Record[3])
                {
                    case 0x00:
                        for (int i = 0; i < Length; i++)
                        {
                            uint Address = extendedAddress + Offset + (uint)i;
                            if ((Address >= FlashBase) && (Address - FlashBase < flash.Length)) flash[Address - FlashBase] = Record[4 + i];
                            else Status = 1;
                        }
                        break;
                    case 0x02:
                        extendedAddress = (uint)((Record[4] << 8) | Record[5]) << 4;
                        break;
                    case 0x04:
                        extendedAddress = (uint)((Record[4] << 8) | Record[5]) << 16;
                        break;
                }
            }
            Log("Programmed to record end, status " + Status);
            return Status;
        }

        /// <summary>
        /// Sends a bootloader frame as SendBootloaderCommand builds one: 01, the body with 01, 04 and
        /// 10 escaped by 10, 04. The body is the bytes and their CRC, low byte first.
        /// </summary>
        private static void SendBootloaderFrame(params byte[] Bytes)
        {
            ushort Crc = crcGen.MakeFcs(ref Bytes, (uint)Bytes.Length);
            List<byte> Frame = new List<byte> { 0x01 };
            foreach (byte b in Bytes.Concat(new[] { (byte)Crc, (byte)(Crc >> 8) }))
            {
                if ((b == 0x01) || (b == 0x04) || (b == 0x10)) Frame.Add(0x10);
                Frame.Add(b);
            }
            Frame.Add(0x04);
            Log("BOOT TX " + BitConverter.ToString(Frame.ToArray()));
            output.Write(Frame.ToArray(), 0, Frame.Count);
            output.Flush();
        }
        #endregion
    }
}
