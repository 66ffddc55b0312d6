using System;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// A serial command that may need following up if no reply
    /// </summary>
    public class SerialCommand
    {
        /// <summary>
        /// Gets or sets the Transmit command identifier.
        /// </summary>
        /// <value>
        /// The Transmit command identifier.
        /// </value>
        public int TxCommandId { get; set; }

        /// <summary>
        /// Gets the message sequence no.
        /// </summary>
        /// <value>
        /// The message sequence no.
        /// </value>
        public int MessageSeqNo
        {
            get;
        }

        /// <summary>
        /// Gets or sets the Command parameters.
        /// </summary>
        /// <value>
        /// The Command parameters.
        /// </value>
        public byte[] CmdParams { get; set; }

        /// <summary>
        /// Gets or sets the sends left.
        /// </summary>
        /// <value>
        /// The sends left.
        /// </value>
        public int SendsLeft { get; set; } = 0;

        /// <summary>
        /// Gets or sets the time sent.
        /// </summary>
        /// <value>
        /// The time sent.
        /// </value>
        public DateTime TimeSent { get; set; }

        /// <summary>
        /// The time sent starts as now, so the resend timer counts from when the command is
        /// created. SendsLeft is the number of resends still allowed after the first send.
        /// </summary>
        public SerialCommand(int MessageSeqNo, int TxCommandId, byte[] CmdParams, int SendsLeft)
        {
            this.MessageSeqNo = MessageSeqNo;
            this.TxCommandId = TxCommandId;
            this.CmdParams = CmdParams;
            this.SendsLeft = SendsLeft;
            this.TimeSent = DateTime.UtcNow;
        }

        /// <summary>
        /// Uses up one resend and restarts the timer. At zero nothing changes, so the caller has to
        /// test SendsLeft first to see that retries have run out.
        /// </summary>
        public void CommandResent()
        {
            if (SendsLeft > 0)
            {
                SendsLeft--;
                TimeSent = DateTime.UtcNow;
            }
        }
    }
}
