using BRATEVEL.BTD200_Common;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Class for capture of serial frames.
    /// </summary>
    /// <seealso cref="BRATEVEL.BTD200_Common.IAnyLogOutput" />
    internal class SerialFrameCaptureOutput : IAnyLogOutput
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
        /// Initializes a new instance of the <see cref="SerialFrameCaptureOutput"/> class.
        /// </summary>
        /// <param name="MainForm">The main form.</param>
        /// <param name="CurLogFile">The current log file.</param>
        public SerialFrameCaptureOutput(BTD200FirmwareUpdate MainForm, DebugLogFile CurLogFile)
        {
            this.mainForm = MainForm;
            this.curLogFile = CurLogFile;
        }
        /// <summary>
        /// Write and WriteLine both call WriteMessage, so the capture output behaves the same
        /// either way.
        /// </summary>
        public void Write(string Message)
        {
            curLogFile?.WriteMessage(Message);
        }

        public void WriteLine(string Message)
        {
            curLogFile?.WriteMessage(Message);
        }
    }
}
