using BRATEVEL.BTD200_Common;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Class for logging of serial frames.
    /// </summary>
    /// <seealso cref="BRATEVEL.BTD200_Common.IAnyLogOutput" />
    internal class SerialFrameLogOutput : IAnyLogOutput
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
        /// Initializes a new instance of the <see cref="SerialFrameLogOutput"/> class.
        /// </summary>
        /// <param name="MainForm">The main form.</param>
        /// <param name="CurLogFile">The current log file.</param>
        public SerialFrameLogOutput(BTD200FirmwareUpdate MainForm, DebugLogFile CurLogFile)
        {
            this.mainForm = MainForm;
            this.curLogFile = CurLogFile;
        }

        /// <summary>
        /// A null log file silently drops serial frame log text. The form reference is never used
        /// in these methods.
        /// </summary>
        public void Write(string Message)
        {
            curLogFile?.Write(Message);
        }

        /// <summary>
        /// The line ending comes from DebugLogFile.WriteLine.
        /// </summary>
        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
        }
    }
}
