using BRATEVEL.BTD200_Common;

namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Class for logging of main application.
    /// </summary>
    /// <seealso cref="BRATEVEL.BTD200_Common.IAnyLogOutput" />
    internal class MainAppLogOutput : IAnyLogOutput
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
        /// Initializes a new instance of the <see cref="MainAppLogOutput"/> class.
        /// </summary>
        /// <param name="MainForm">The main form.</param>
        /// <param name="CurLogFile">The current log file.</param>
        public MainAppLogOutput(BTD200FirmwareUpdate MainForm, DebugLogFile CurLogFile)
        {
            this.mainForm = MainForm;
            this.curLogFile = CurLogFile;
        }

        /// <summary>
        /// Writes go only to the log file passed in, and a null log file drops them without an
        /// error. The form reference is stored but never used here.
        /// </summary>
        public void Write(string Message)
        {
            curLogFile?.Write(Message);
        }

        /// <summary>
        /// The line ending comes from DebugLogFile.WriteLine, so this stays a pass-through like
        /// Write.
        /// </summary>
        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
        }
    }
}
