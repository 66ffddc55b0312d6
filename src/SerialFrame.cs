using BRATEVEL.BTD200_Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Static class for serial frames
    /// </summary>
    public static class SerialFrame
    {
        /// <summary>
        /// The serial port.
        /// </summary>
        public static SerialPort serialPort = null;

        /// <summary>
        /// The message q.
        /// </summary>
        private static Queue<byte[]> messageQ;

        /// <summary>
        /// The packet.
        /// </summary>
        private static BTDPacket Packet;

        /// <summary>
        /// The rx corruption.
        /// </summary>
        private static Corruption rxCorruption;

        /// <summary>
        /// The tx corruption.
        /// </summary>
        private static Corruption txCorruption;

        /// <summary>
        /// The their message number command source.
        /// </summary>
        private static int theirMessageNumberCmdSource;

        /// <summary>
        /// The n packets.
        /// </summary>
        private static int NPackets = 0;

        /// <summary>
        /// The n bytes rx.
        /// </summary>
        private static long NBytesRx = 0;

        /// <summary>
        /// Gets or sets the commentry log output.
        /// </summary>
        /// <value>
        /// The commentry log output.
        /// </value>
        public static IAnyLogOutput CommentryLogOutput { get; set; }

        /// <summary>
        /// Gets or sets the data log output.
        /// </summary>
        /// <value>
        /// The data log output.
        /// </value>
        public static IAnyLogOutput DataLogOutput { get; set; }

        /// <summary>
        /// Binary log file.
        /// </summary>
        /// <value>
        /// The binary log file.
        /// </value>
        public static BinaryLogFile BinaryLogFile { get; set; }

        /// <summary>
        /// Initialises the specified serial port.
        /// </summary>
        /// <param name="SerialPort">The serial port.</param>
        /// <param name="MessageQ">The message q.</param>
        /// <param name="RxCorruption">The rx corruption.</param>
        /// <param name="TxCorruption">The tx corruption.</param>
        /// <param name="TheirMessageNumberCmdSource">The their message number command source.</param>
        /// <param name="PacketDebugLogFile">The packet debug log file.</param>
        public static void Init(SerialPort SerialPort, Queue<byte[]> MessageQ, Corruption RxCorruption, Corruption TxCorruption, 
                                                int TheirMessageNumberCmdSource, DebugLogFile PacketDebugLogFile)
        {
            // Init must run before any other member is used. SendMessage, MessageAdd and
            // MessageProcess use these fields without checking them for null.
            serialPort = SerialPort;
            messageQ = MessageQ;

            rxCorruption = RxCorruption;
            txCorruption = TxCorruption;
            theirMessageNumberCmdSource = TheirMessageNumberCmdSource;

            // The packet parser keeps its state between calls to GotData, so a frame split across
            // two serial reads is joined up again.
            Packet = new BTDPacket(PacketDebugLogFile);
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="TheirDest">The their destinattion address.</param>
        /// <param name="OurSource">Our source address.</param>
        /// <param name="CommandId">The command identifier.</param>
        /// <param name="MessageNumberCmdSource">The message number command source.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="cmdParams">The command parameters.</param>
        public static void SendMessage(int TheirDest, int OurSource, int CommandId, int MessageNumberCmdSource, int messageSeqNo, byte[] cmdParams)
        {
            BratevelCRC crc = new BratevelCRC();

            // Ten bytes of overhead sit around the payload: two preamble, two length, one address,
            // two command id, one message number and two CRC. For example, a 4-byte payload gives
            // a 14-byte frame.
            int TxFrameLength = cmdParams.Length + 10;
            // The destination goes in bits 5 to 7 and the source in bits 1 to 4. MessageProcess
            // reads them back as dest & 7 and source & 3, so the values given must fit those
            // widths.
            byte FirstByteAfterPreabmle = (byte)((TheirDest << 5) | (OurSource << 1));
            // The command-source bits and the sequence number are ORed together. The receiver
            // splits them with the masks 0xC0 and 0x3F, so the sequence number must stay below 64.
            byte MessageNumberSeqNoByte = (byte)(MessageNumberCmdSource | messageSeqNo);

            byte[] TxFrame = new byte[TxFrameLength];   // Length = Payload + Preamble + Length+Length + Addr + CmdId+CmdId + MessageSeqNo + CRC+CRC                           

            TxFrame[0] = 0xFF;    // Preamble
            TxFrame[1] = 0xFF;
            // The length is stored low byte first and counts the whole frame, including the
            // preamble and CRC.
            TxFrame[2] = (byte)TxFrameLength;
            TxFrame[3] = (byte)((TxFrameLength >> 8) & 0xFF);
            TxFrame[4] = FirstByteAfterPreabmle;
            TxFrame[5] = (byte)(CommandId & 0XFF);
            TxFrame[6] = (byte)((CommandId >> 8) & 0XFF);
            TxFrame[7] = MessageNumberSeqNoByte;

            int TxFrameIn = 8;          // Frame send index
            for(int i = 0; i < cmdParams.Length; i++)
            {
                TxFrame[TxFrameIn++] = cmdParams[i];
            }

            // The CRC covers every byte from the preamble to the end of the payload. The two CRC
            // bytes are taken as the low half of BitConverter's output, which is little-endian on
            // Windows.
            byte[] txFcsBytes = BitConverter.GetBytes(crc.MakeFcs(ref TxFrame, (UInt32)TxFrameIn));
            TxFrame[TxFrameIn++] = txFcsBytes[0];
            TxFrame[TxFrameIn++] = txFcsBytes[1];

            // Test corruption is applied after the CRC, so a corrupted frame goes out with a CRC
            // that no longer matches.
            TxFrame = txCorruption.CorruptFrame(TxFrame);

            string txCmdRspString = "";
            // A frame sent with the other side's command-source value is our reply to their
            // command. A frame sent with our own value is a command we started.
            if(MessageNumberCmdSource == theirMessageNumberCmdSource)
            {
                txCmdRspString = "response";
            }
            else
            {
                txCmdRspString = "command ";
            }

            string CmdIdString = CommandIdString(CommandId);
            CommentryLogOutput?.WriteLine("Serial Tx " + txCmdRspString + ": " + CommandId.ToString("X4", CultureInfo.InvariantCulture) + ", " +
                    MessageNumberSeqNoByte.ToString("X2", CultureInfo.InvariantCulture) + ", Length " + TxFrame.Length.ToString(CultureInfo.InvariantCulture) + 
                    ": " + CmdIdString);

            if (DataLogOutput != null)
            {
                string MyDataStr = BitConverter.ToString(TxFrame);
                DataLogOutput?.WriteLine("TX HEX:," + MyDataStr);
            }

            // If the port is closed, the frame is logged but never sent. A write failure is logged
            // and not thrown, so the resend timer in SerProtocol deals with the lost frame.
            if (serialPort.IsOpen)
            {
                try                     
                {
                    serialPort.Write(TxFrame, 0, TxFrame.Length);
                }
                catch (Exception Ex)          
                {
                    CommentryLogOutput?.WriteLine("Send Command Exception: " + Ex.Message);
                }
            }
        }

        /// <summary>
        /// Serials the port data received.
        /// </summary>
        /// <returns></returns>
        public static bool SerialPortDataReceived()
        {
            // Returns true only when bytes were taken from the port, so the caller can keep
            // polling while it returns true.
            if (!serialPort.IsOpen)
            {
                return false;
            }

            if (serialPort.BytesToRead == 0)
            {                                                                                     
                return false;
            }

            int BytesToRead = serialPort.BytesToRead;

            byte[] DispBytes = new byte[BytesToRead];

            int ByteCount = serialPort.Read(DispBytes, 0, BytesToRead);
            if (ByteCount <= 0)
            {
                return true;
            }

            // Read may return fewer bytes than were reported, so the buffer is cut down to the
            // bytes actually read before it is parsed.
            if (ByteCount != BytesToRead)
            {                                                                                     
                Array.Resize(ref DispBytes, ByteCount);
            }

            GotData(ref DispBytes);

            return true;
        }

        /// <summary>
        /// Called when [got data].
        /// </summary>
        /// <param name="DispBytes">The disp bytes.</param>
        private static void GotData(ref byte[] DispBytes)
        {
            var CurTime = DateTime.UtcNow;

            // The raw bytes are logged before parsing, so the binary log keeps everything,
            // including bytes that never made a valid frame.
            BinaryLogFile?.Write(ref DispBytes);

            int RxFrameIn = 0;                                                             
            // Each pass takes one frame starting at RxFrameIn. A null RxBytes with true means keep
            // scanning with nothing to queue.
            while (Packet.NewFrame(ref DispBytes, ref RxFrameIn, out byte[] RxBytes, CurTime, out long RxQueuingTime))
            {                                                                                 
                if (RxBytes != null)
                {                                                                               
                    MessageAdd(RxBytes);
                    NPackets++;
                }
            }

            NBytesRx += DispBytes.Length;                                                        
        }

        /// <summary>
        /// Messages the add.
        /// </summary>
        /// <param name="RxMessage">The rx message.</param>
        private static void MessageAdd(byte[] RxMessage)
        {
            // The queue is shared between the read side and MessageProcess, so every access locks
            // on the queue itself.
            lock (messageQ)
            {
                messageQ.Enqueue(RxMessage);
            }
        }

        /// <summary>
        /// Clears the message queue.
        /// </summary>
        public static void ClearMessageQueue()
        {
            lock (messageQ)
            {
                messageQ.Clear();
            }
        }

        /// <summary>
        /// Commands the identifier string.
        /// </summary>
        /// <param name="CommandId">The command identifier.</param>
        /// <returns></returns>
        public static string CommandIdString(int CommandId)
        {
            // Ids from 1 up to the table length are named as transmit commands. Higher ids with a
            // zero low byte are looked up as receive commands by their high byte. For example,
            // 0x0300 gives RxCommands[3].
            if ((CommandId >= 1) && (CommandId < ConstantStrings.TxCommands.Length))
            {
                return ConstantStrings.TxCommands[CommandId];
            }

            int CmdResp = CommandId >> 8;
            if ((CommandId & 0xFF) == 0)
            {
                if ((CmdResp >= 1) && (CmdResp < ConstantStrings.RxCommands.Length))
                {
                    return ConstantStrings.RxCommands[CmdResp];
                }
            }

            return "COMMAND UNKNOWN";
        }

        /// <summary>
        /// Messages the process.
        /// </summary>
        public static void MessageProcess()
        {
            // Count is read outside the lock. This only works if a single caller dequeues, because
            // another caller could empty the queue between the check and Dequeue.
            if(messageQ.Count > 0)
            {
                byte[] RxMessage;

                lock (messageQ)
                {
                    RxMessage = messageQ.Dequeue();
                }

                // A dropped frame has already been taken off the queue, so test corruption loses
                // it for good.
                bool bKeepFrame = rxCorruption.KeepFrame();
                // Frames shorter than the 10-byte overhead are thrown away before bytes 4 to 7 are
                // read.
                if ((bKeepFrame) && (RxMessage.Length >= 10))
                { 
                    byte BratevelAddressByte = RxMessage[4];
                    // The command id is stored low byte first, so byte 6 is the high byte. For
                    // example, bytes 05=0x01 and 06=0x03 give 0x0301.
                    UInt16 rxCommandId = Convert.ToUInt16(RxMessage[6]);
                    rxCommandId <<= 8;
                    rxCommandId += Convert.ToUInt16(RxMessage[5]);

                    byte MessageNoCmdSourceSeqNoByte = RxMessage[7];

                    int DestAddress = (BratevelAddressByte >> 5) & 7;
                    int SourceAddress = (BratevelAddressByte >> 1) & 3;
                    int MessageNoCmdSource = MessageNoCmdSourceSeqNoByte & 0xC0;
                    int MessageSeqNo = MessageNoCmdSourceSeqNoByte & 0x3F;

                    // Without the protocol, the whole byte is used as the sequence number and the
                    // command-source bits are not stripped.
                    if (SerProtocol.NoProtocolConnection)
                    {
                        MessageSeqNo = MessageNoCmdSourceSeqNoByte;
                    }

                    string txCmdRspString = "";
                    // This is the mirror of SendMessage. A frame not tagged with their
                    // command-source value is their reply to one of our commands.
                    if (MessageNoCmdSource != theirMessageNumberCmdSource)
                    {
                        txCmdRspString = "response";
                    }
                    else
                    {
                        txCmdRspString = "command ";
                    }

                    string CmdIdString = CommandIdString(rxCommandId);
                    CommentryLogOutput?.WriteLine("Serial Rx " + txCmdRspString + ": " + rxCommandId.ToString("X4", CultureInfo.InvariantCulture) + ", Length " + RxMessage.Length.ToString(CultureInfo.InvariantCulture) + ", " +
                        MessageNoCmdSourceSeqNoByte.ToString("X2", CultureInfo.InvariantCulture) + ": " + CmdIdString);

                    if (DataLogOutput != null)
                    {
                        string MyDataStr = BitConverter.ToString(RxMessage);
                        DataLogOutput?.WriteLine("RX HEX:," + MyDataStr);
                    }

                    SerProtocol.MessageSort(DestAddress, SourceAddress, rxCommandId, MessageNoCmdSource, MessageSeqNo, RxMessage);
                }
            }
        }
    }
}
