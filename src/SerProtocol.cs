using BRATEVEL.BTD200_Common;
using System;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Static class for serial protocol.
    /// </summary>
    public static class SerProtocol
    {
        /// <summary>
        /// Delegate for processing a received message.
        /// </summary>
        /// <param name="CommandID">The command identifier.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="Message">The message.</param>
        public delegate void RxMessageProcessDelegate(UInt16 CommandID, int messageSeqNo, byte[] Message);

        /// <summary>
        /// Gets or sets a value indicating whether [no protocol connection].
        /// </summary>
        /// <value>
        /// <c>true</c> if [no protocol connection]; otherwise, <c>false</c>.
        /// </value>
        public static bool NoProtocolConnection { get; set; } = false;

        /// <summary>
        /// The rx message process SDLGT
        /// </summary>
        static RxMessageProcessDelegate rxMessageProcessDlgt = null;

        /// <summary>
        /// The transmit command connect event
        /// </summary>
        public static EventHandler TxCmdConnectEvent = null;

        /// <summary>
        /// The transmit command maximum retries reached
        /// </summary>
        public static EventHandler TxCmdMaxRetriesReached = null;

        /// <summary>
        /// The transmit command buffer overflow
        /// </summary>
        public static EventHandler TxCmdBufferOverflow = null;

        /// <summary>
        /// The receive command connect event
        /// </summary>
        public static EventHandler RxCmdConnectEvent = null;

        /// <summary>
        /// Gets or sets the commentry log output.
        /// </summary>
        /// <value>
        /// The commentry log output.
        /// </value>
        public static IAnyLogOutput CommentryLogOutput { get; set; } = null;


        /// <summary>
        /// The rx command possibly active
        /// </summary>
        static readonly bool[] rxCmdsPossiblyActive = new bool[rxCmdsTotalSeqNos];

        /// <summary>
        /// The rx commandsl last replies
        /// </summary>
        static readonly SerialResponse[] rxCmdslastReplies = new SerialResponse[rxCmdsTotalSeqNos];

        /// <summary>
        /// The rx command connected
        /// </summary>
        static bool rxCmdConnected = false;

        /// <summary>
        /// The transmit commands active
        /// </summary>
        static readonly bool[] txCmdsActive = new bool[txCmdsTotalSeqNos];

        /// <summary>
        /// The transmit commands sent
        /// </summary>
        static readonly SerialCommand[] txCmdsSent = new SerialCommand[txCmdsTotalSeqNos];

        /// <summary>
        /// The transmit commands next message sequence no
        /// </summary>
        static int txCmdsNextMessageSeqNo = 0;

        /// <summary>
        /// The transmit commands oldest sequence no
        /// </summary>
        static int txCmdsOldestSeqNo = 0;

        /// <summary>
        /// The transmit command maximum resends
        /// </summary>
        static readonly int txCmdsMaxResends = 3;

        /// <summary>
        /// The transmit command connected
        /// </summary>
        static bool txCmdConnected = false;

        /// <summary>
        /// The receive commands total sequence nos
        /// </summary>
        const int rxCmdsTotalSeqNos = 64;

        /// <summary>
        /// The receive commands maximum sequence nos active
        /// </summary>
        const int rxCmdsMaxSeqNosActive = 32;

        /// <summary>
        /// The transmit commands total sequence nos
        /// </summary>
        const int txCmdsTotalSeqNos = 64;

        /// <summary>
        /// The transmit commands maximum sequence nos active
        /// </summary>
        const int txCmdsMaxSeqNosActive = 32;

        /// <summary>
        /// The transmit command time sent
        /// </summary>
        static DateTime txCmdConnectTimeSent;

        /// <summary>
        /// Our message number command source
        /// </summary>
        static int ourMessageNumberCmdSource;

        /// <summary>
        /// The their message number command source
        /// </summary>
        static int theirMessageNumberCmdSource;

        /// <summary>
        /// Our destinattion
        /// </summary>
        static int ourDest;

        /// <summary>
        /// The their destinattion
        /// </summary>
        static int theirDest;

        /// <summary>
        /// Our source
        /// </summary>
        static int ourSource;

        /// <summary>
        /// The their source
        /// </summary>
        static int theirSource;

        /// <summary>
        /// The transmit command connect
        /// </summary>
        static UInt16 txCmdConnect;

        /// <summary>
        /// The transmit command connect accept
        /// </summary>
        static UInt16 txCmdConnectAccept;

        /// <summary>
        /// The receive command connect
        /// </summary>
        static UInt16 rxCmdConnect;

        /// <summary>
        /// The receive command connect accept
        /// </summary>
        static UInt16 rxCmdConnectAccept;

        /// <summary>
        /// Initialises the specified our message number command source.
        /// </summary>
        /// <param name="OurMessageNumberCmdSource">Our message number command source.</param>
        /// <param name="TheirMessageNumberCmdSource">The their message number command source.</param>
        /// <param name="OurDest">Our destinattion.</param>
        /// <param name="TheirDest">The their destinattion.</param>
        /// <param name="OurSource">Our source.</param>
        /// <param name="TheirSource">The their source.</param>
        /// <param name="TxCmdConnect">The transmit command connect.</param>
        /// <param name="TxCmdConnectAccept">The transmit command connect accept.</param>
        /// <param name="RxCmdConnect">The receive command connect.</param>
        /// <param name="RxCmdConnectAccept">The receive command connect accept.</param>
        /// <param name="RxMessageProcessDlgt">The rx message process SDLGT.</param>
        public static void Init(int OurMessageNumberCmdSource, int TheirMessageNumberCmdSource, 
            int OurDest, int TheirDest, int OurSource, int TheirSource,
            UInt16 TxCmdConnect, UInt16 TxCmdConnectAccept, UInt16 RxCmdConnect, UInt16 RxCmdConnectAccept,
            SerProtocol.RxMessageProcessDelegate RxMessageProcessDlgt)
        {
            // Init must run before MessageSort or SendCommand. The delegate is called without a
            // null check, and the addresses and command ids are used as given.
            ourMessageNumberCmdSource = OurMessageNumberCmdSource;
            theirMessageNumberCmdSource = TheirMessageNumberCmdSource;
            ourDest = OurDest;
            theirDest = TheirDest;
            ourSource = OurSource;
            theirSource = TheirSource;
            txCmdConnect = TxCmdConnect;
            txCmdConnectAccept = TxCmdConnectAccept;
            rxCmdConnect = RxCmdConnect;
            rxCmdConnectAccept = RxCmdConnectAccept;

            rxMessageProcessDlgt = RxMessageProcessDlgt;
            // Setting the connect timer to now delays the first connect attempt from
            // TxCmdInitCheck by 3000 ms.
            txCmdConnectTimeSent = DateTime.UtcNow;
        }

        /// <summary>
        /// Messages the sort.
        /// </summary>
        /// <param name="destAddress">The dest address.</param>
        /// <param name="sourceAddress">The source address.</param>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="messageCmdSource">The message command source.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="Message">The message.</param>
        public static void MessageSort(int destAddress, int sourceAddress, UInt16 commandID, int messageCmdSource, int messageSeqNo, byte[] Message)
        {
            // Destination 7 is handled as a broadcast and goes straight to the application,
            // skipping the address, connect and duplicate checks.
            if (destAddress == 7) 
            {
                RxCmdHandleProtocolForAppCommandBroadcast(commandID, messageSeqNo, Message);
                return;
            }

            // A frame must be for our address and from their source. ProtocolLevelCommand also
            // handles connect frames here as a side effect, and they are not passed on.
            if ((destAddress == ourDest) && (sourceAddress == theirSource) &&
                (!ProtocolLevelCommand(commandID, messageCmdSource))) 
            {
                if (NoProtocolConnection)
                {
                    RxCmdHandleProtocolForAppCommand(commandID, messageSeqNo, Message);
                    return;
                }

                // Commands from the other side go through receive duplicate checking. Replies to
                // our own commands clear our resend slots.
                if (messageCmdSource == theirMessageNumberCmdSource)
                {
                    RxCmdHandleProtocolForAppCommand(commandID, messageSeqNo, Message);
                    return;
                }

                if (messageCmdSource == ourMessageNumberCmdSource)
                {
                    TxCmdHandleProtocolForAppReply(commandID, messageSeqNo, Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Protocols the level command.
        /// </summary>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="messageCmdSource">The message command source.</param>
        /// <returns></returns>
        private static bool ProtocolLevelCommand(UInt16 commandID, int messageCmdSource)
        {
            // Without the protocol, connect ids are treated as normal application commands.
            if (NoProtocolConnection)
            {
                return false;
            }

            if(commandID == rxCmdConnect)
            {
                RxCmdSendConnectAccept(messageCmdSource);
                return true;
            }
 
            if(commandID == txCmdConnectAccept)
            {
               TxCmdConnectionAccepted(messageCmdSource);
                return true;
            }   
 
            // Our own connect frame and their connect-accept frame coming back are used up here,
            // so they never reach the application.
            if (commandID == txCmdConnect)
            {
                return true;
            }

            if (commandID == rxCmdConnectAccept)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the rx command handle protocol for application command broadcast.
        /// </summary>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="Message">The message.</param>
        private static void RxCmdHandleProtocolForAppCommandBroadcast(UInt16 commandID, int messageSeqNo, byte[] Message)
        {
            rxMessageProcessDlgt.Invoke(commandID, messageSeqNo, Message);
        }

        /// <summary>
        /// Handles the rx command handle protocol for application command.
        /// </summary>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="Message">The message.</param>
        private static void RxCmdHandleProtocolForAppCommand(UInt16 commandID, int messageSeqNo, byte[] Message)
        {
            if (NoProtocolConnection)
            {
                rxMessageProcessDlgt.Invoke(commandID, messageSeqNo, Message);
                return;
            }

            if (rxCmdConnected)
            {
                // The receive window is half of the 64 numbers. Clearing the slot 32 behind this
                // one means an old number can be used again. For example, sequence 5 clears slot
                // 37.
                int RxTmpKeepBackToCheck = messageSeqNo - rxCmdsMaxSeqNosActive;
                RxTmpKeepBackToCheck = (RxTmpKeepBackToCheck + rxCmdsTotalSeqNos) % rxCmdsTotalSeqNos;
                rxCmdsPossiblyActive[RxTmpKeepBackToCheck] = false;
                // A slot still marked means the reply was already sent, so the stored reply is
                // sent again and the application is not called twice. The slot is marked only by
                // SendResponse, so this depends on the application replying to every command it
                // handles.
                if (rxCmdsPossiblyActive[messageSeqNo])
                {
                    CommentryLogOutput?.WriteLine("Duplicate");
                    SerialResponse LastResponse = rxCmdslastReplies[messageSeqNo];
                    SerialFrame.SendMessage(theirDest, ourSource, LastResponse.TxCommandId, theirMessageNumberCmdSource, LastResponse.MessageSeqNo, LastResponse.CmdParams);
                }
                else
                {
                    // A new record is made before the application runs, so SendResponse can fill
                    // it in from inside the delegate.
                    rxCmdslastReplies[messageSeqNo] = new SerialResponse(commandID);
                    rxMessageProcessDlgt.Invoke(commandID, messageSeqNo, Message);
                }
            }
            else
            {
                // Commands that arrive before the other side has connected are dropped.
                return;
            }
        }

        /// <summary>
        /// Handles the transmit command handle protocol for application reply.
        /// </summary>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="Message">The message.</param>
        private static void TxCmdHandleProtocolForAppReply(UInt16 commandID, int messageSeqNo, byte[] Message)
        {
            if (NoProtocolConnection)
            {
                // A reply is passed on only while its slot is marked. Without the protocol,
                // SendCommand never marks a slot, so this check decides every reply.
                if ((messageSeqNo >= 0) && (messageSeqNo < txCmdsTotalSeqNos) && txCmdsActive[messageSeqNo])
                {
                    TxCmdMarkCommandRepliedTo(messageSeqNo);
                    rxMessageProcessDlgt.Invoke(commandID, messageSeqNo, Message);
                }
                else
                {
                    CommentryLogOutput?.WriteLine("Reply to command already received");
                }
                return;
            }

            if (txCmdConnected)
            {
                // A second reply to the same sequence number finds the slot already cleared, so
                // the application sees only one reply.
                if(txCmdsActive[messageSeqNo])
                {
                    TxCmdMarkCommandRepliedTo(messageSeqNo);
                    rxMessageProcessDlgt.Invoke(commandID, messageSeqNo, Message); 
                }
                else
                {
                    CommentryLogOutput?.WriteLine("Reply to command already received");
                }
            }
            else
            {
                CommentryLogOutput?.WriteLine("Reply when not connected");
            }
        }

        /// <summary>
        /// Transmits the command mark command replied to.
        /// </summary>
        /// <param name="messageSeqNo">The message sequence no.</param>
        private static void TxCmdMarkCommandRepliedTo(int messageSeqNo)
        {
            if(NoProtocolConnection)
            {
                txCmdsActive[messageSeqNo] = false;
                return;
            }

            txCmdsActive[messageSeqNo] = false;

            // Clear any replied to, i.e. inactive, commands form the bottom of the send list
            while ((txCmdsOldestSeqNo != txCmdsNextMessageSeqNo) && (!txCmdsActive[txCmdsOldestSeqNo]))
            {
                txCmdsOldestSeqNo = (txCmdsOldestSeqNo + 1) % txCmdsTotalSeqNos;
            }
        }

        /// <summary>
        /// Transmits the command connection accepted.
        /// </summary>
        /// <param name="messageCmdSource">The message command source.</param>
        private static void TxCmdConnectionAccepted(int messageCmdSource)
        {
            // A connect accept tagged with their command-source value is their own reply, so it
            // does not make our transmit side connected.
            if (messageCmdSource == theirMessageNumberCmdSource)
            {
                return;
            }

            CommentryLogOutput?.WriteLine("Protocol TxCmd Connected");

            txCmdConnected = true;
            TxCmdConnectEvent?.Invoke(null, null);
        }

        /// <summary>
        /// Receives the command send connect accept.
        /// </summary>
        /// <param name="messageCmdSource">The message command source.</param>
        private static void RxCmdSendConnectAccept(int messageCmdSource)
        {      
            byte[] CmdParams = new byte[0];

            // Only a connect that the other side started resets our receive state and gets an
            // accept.
            if(messageCmdSource != theirMessageNumberCmdSource)
            {
                return;
            }

            // All duplicate marks are cleared so that commands from the new session are not
            // answered with replies from the old one.
            for(int i=0; i<rxCmdsTotalSeqNos; i++)
            {
                rxCmdsPossiblyActive[i] = false;
            }

            rxCmdConnected = true;
            RxCmdConnectEvent?.Invoke(null, null);
            CommentryLogOutput?.WriteLine("Protocol RxCmd Connect accepted");

            SerialFrame.SendMessage(theirDest, ourSource, rxCmdConnectAccept, theirMessageNumberCmdSource, 0, CmdParams);
        }

        /// <summary>
        /// Sends the command.
        /// </summary>
        /// <param name="CommandId">The command identifier.</param>
        /// <param name="CmdParams">The command parameters.</param>
        /// <returns></returns>
        public static bool SendCommand(int CommandId, byte[] CmdParams)
        {
            if(NoProtocolConnection)
            {
                // Without the protocol, a slot is never marked active, so this overflow check does
                // not trip and the slot is left inactive.
                if (txCmdsActive[txCmdsNextMessageSeqNo])
                {
                    CommentryLogOutput?.WriteLine("Transmit resend buffer overflow");
                    TxCmdDisconnect();     
                    TxCmdBufferOverflow?.Invoke(null, null);  
                    return false;                                                                            
                }

                txCmdsSent[txCmdsNextMessageSeqNo] = new SerialCommand(txCmdsNextMessageSeqNo, CommandId, CmdParams, txCmdsMaxResends);                 
                 txCmdsActive[txCmdsNextMessageSeqNo] = false;      
                                                                                                 
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, CmdParams);

                txCmdsNextMessageSeqNo = (txCmdsNextMessageSeqNo + 1) % txCmdsTotalSeqNos;
                return true;
            }

            if (txCmdConnected)
            {   
                // No more than 32 unanswered commands are allowed, which is half the 64-number
                // space. This keeps the receiver's clear-behind window working. Going over
                // disconnects instead of queuing.
                if (TxActiveCommandRange() >= txCmdsMaxSeqNosActive)
                {
                    CommentryLogOutput?.WriteLine("Transmit resend buffer overflow");
                    TxCmdDisconnect();     
                    TxCmdBufferOverflow?.Invoke(null, null);  
                    return false;                                                                            
                }

                txCmdsSent[txCmdsNextMessageSeqNo] = new SerialCommand(txCmdsNextMessageSeqNo, CommandId, CmdParams, txCmdsMaxResends);                 
                 // The slot is marked active before sending, so a reply that comes back during
                 // SendMessage still finds it.
                 txCmdsActive[txCmdsNextMessageSeqNo] = true;      
                                                                                                 
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, CmdParams);

                // Sequence numbers wrap from 63 back to 0. For example, after 63 the next is 0.
                txCmdsNextMessageSeqNo = (txCmdsNextMessageSeqNo + 1) % txCmdsTotalSeqNos;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the Transmit active command range.
        /// </summary>
        /// <returns></returns>
        private static int TxActiveCommandRange()
        {
            // Adding 64 before taking the remainder keeps the result from going negative after a
            // wrap. For example, next 2 and oldest 60 give (2 - 60 + 64) % 64 = 6.
            return (txCmdsNextMessageSeqNo - txCmdsOldestSeqNo + txCmdsTotalSeqNos) % txCmdsTotalSeqNos;
        }

        /// <summary>
        /// Transmit command initialisation check.
        /// </summary>
        /// <returns></returns>
        public static bool TxCmdInitCheck()
        {
            if(NoProtocolConnection)
            {
                return false;
            }

            // Resends the connect every 3000 ms. Returns true only on a tick where one was sent.
            // Nothing here checks for an existing connection, so the caller decides when to stop.
            TimeSpan TimeSinceConnectSentFor = DateTime.UtcNow - txCmdConnectTimeSent;
            if (TimeSinceConnectSentFor.TotalMilliseconds >= 3000)
            {
                txCmdConnectTimeSent = DateTime.UtcNow;
                TxCmdSendInitConnection();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Transmit resend any check.
        /// </summary>
        public static void TxCmdResendCheck()
        {      
            if (txCmdConnected || NoProtocolConnection)
            {
                // Walks from the oldest to the newest command. At most one frame is resent per
                // call, so several timed-out commands are spread over later calls.
                for (int i = txCmdsOldestSeqNo; i != txCmdsNextMessageSeqNo; i = (i + 1) % txCmdsTotalSeqNos)
                {
                    if (txCmdsActive[i])
                    {
                        SerialCommand SentCommand = txCmdsSent[i];
                        TimeSpan timeSince = DateTime.UtcNow - SentCommand.TimeSent;
                        if (timeSince.TotalMilliseconds >= 3000)
                        {
                            // A command is sent once and resent up to three times. When it times
                            // out with no resends left, the whole transmit side disconnects.
                            if (SentCommand.SendsLeft <= 0)
                            {
                                CommentryLogOutput?.WriteLine("Max retries reached");
                                TxCmdDisconnect();
                                TxCmdMaxRetriesReached?.Invoke(null, null);
                                return;
                            }

                            CommentryLogOutput?.WriteLine("Resend");
                            SentCommand.CommandResent();

                            SerialFrame.SendMessage(theirDest, ourSource, SentCommand.TxCommandId, ourMessageNumberCmdSource, SentCommand.MessageSeqNo, SentCommand.CmdParams);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Transmit Disconnect from connection.
        /// </summary>
        public static void TxCmdDisconnect()
        {
            if (!NoProtocolConnection)
            {
                CommentryLogOutput?.WriteLine("Protocol TxCmd Disconnected");
            }
            // Both pointers go back to zero and every slot is cleared, so numbering starts again
            // at 0 for the next connection. Old replies that arrive after this are reported as
            // already received.
            txCmdConnected = false;
            txCmdConnectTimeSent = DateTime.UtcNow;
            txCmdsNextMessageSeqNo = 0;
            txCmdsOldestSeqNo = 0;         
            for (int i = 0; i < txCmdsTotalSeqNos; i++)
            {
                txCmdsActive[i] = false;
            }
        }

        /// <summary>
        /// Receive reply to a remote command.
        /// </summary>
        /// <param name="CommandId">The command identifier.</param>
        /// <param name="messageSeqNo">The message sequence no.</param>
        /// <param name="CmdParams">The command parameters.</param>
        public static void SendResponse(int CommandId, int messageSeqNo, byte[] CmdParams)
        {
            if(NoProtocolConnection)
            {
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, theirMessageNumberCmdSource, messageSeqNo, CmdParams);
                return;
            }

            // The reply is stored before it is sent so that a repeated command can be answered
            // from the store. This relies on the record made when the command was received at that
            // sequence number.
            RxCmdSetSentResponse(CommandId, messageSeqNo, CmdParams);
            SerialFrame.SendMessage(theirDest, ourSource, CommandId, theirMessageNumberCmdSource, messageSeqNo, CmdParams);
        }

        /// <summary>
        /// Receive command set sent response.
        /// </summary>
        /// <param name="CommandId">The command identifier.</param>
        /// <param name="MessageSeqNo">The message sequence no.</param>
        /// <param name="CmdParams">The command parameters.</param>
        private static void RxCmdSetSentResponse(int CommandId, int MessageSeqNo, byte[] CmdParams)
        {           
            // Throws if no command was received at this number, because the record is created only
            // when the command arrives.
            SerialResponse Response = rxCmdslastReplies[MessageSeqNo];
            Response.TxCommandId = CommandId;
            Response.MessageSeqNo = MessageSeqNo;
            Response.CmdParams = CmdParams;
            rxCmdsPossiblyActive[MessageSeqNo] = true;
        }

        /// <summary>
        /// Transmit command send initialise connection.
        /// </summary>
        private static void TxCmdSendInitConnection()
        {
            byte[] CmdParams = new byte[0];

            // The connect carries the next sequence number, which is 0 after a disconnect.
            SerialFrame.SendMessage(theirDest, ourSource, txCmdConnect, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, CmdParams);
        }


        /// <summary>
        /// Transmit Check if connected.
        /// </summary>
        /// <returns></returns>
        public static bool TxCmdIsConnected()
        {
            // Without the protocol, it always counts as connected so that commands can be sent.
            if(NoProtocolConnection)
            {
                return true;
            }

            return txCmdConnected;
        }
    }
}
