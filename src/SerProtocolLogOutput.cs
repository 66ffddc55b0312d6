using BRATEVEL.BTD200_Common;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Class for serial protocol logging.
    /// </summary>
    /// <seealso cref="BRATEVEL.BTD200_Common.IAnyLogOutput" />
    internal class SerProtocolLogOutput : IAnyLogOutput
    {
        /// <summary>
        /// The main form.
        /// </summary>
        private readonly BTD200FirmwareUpdate mainForm;

        /// <summary>
        /// The current log file.
        /// </summary>
        private readonly DebugLogFile curLogFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerProtocolLogOutput"/> class.
        /// </summary>
        /// <param name="MainForm">The main form.</param>
        /// <param name="CurLogFile">The current log file.</param>
        public SerProtocolLogOutput(BTD200FirmwareUpdate MainForm, DebugLogFile CurLogFile)
        {
            this.mainForm = MainForm;
            this.curLogFile = CurLogFile;
        }

        /// <summary>
        /// Writes go only to the log file passed in. A null log file drops them without an error.
        /// </summary>
        public void Write(string Message)
        {
            curLogFile?.Write(Message);
        }

        /// <summary>
        /// The line ending comes from DebugLogFile.WriteLine, and the form reference is not used.
        /// </summary>
        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
        }
    }
}
