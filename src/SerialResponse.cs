namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// A serial response record
    /// </summary>
    public class SerialResponse
    {
        /// <summary>
        /// Gets or sets the Transmit command identifier.
        /// </summary>
        /// <value>
        /// The Transmit command identifier.
        /// </value>
        public int TxCommandId { get; set; }

        /// <summary>
        /// Gets or sets the message sequence no.
        /// </summary>
        /// <value>
        /// The message sequence no.
        /// </value>
        public int MessageSeqNo { get; set; }

        /// <summary>
        /// Gets or sets the Command parameters.
        /// </summary>
        /// <value>
        /// The Command parameters.
        /// </value>
        public byte[] CmdParams { get; set; }

        /// <summary>
        /// Gets the receive command identifier.
        /// </summary>
        /// <value>
        /// The receive command identifier.
        /// </value>
        public int RxCommandId
        {
            get;
        }

        /// <summary>
        /// Only the received command id is set here. The reply fields are filled in later, when
        /// SendResponse stores the reply that was sent.
        /// </summary>
        public SerialResponse(int RxCommandId)
        {
            this.RxCommandId = RxCommandId;
        }
    }
}
