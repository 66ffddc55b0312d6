namespace BRATEVEL.BTD200_Common
{
    /// <summary>
    /// Anything that takes log text: a log file, or an output that passes it on to one.
    /// </summary>
    public interface IAnyLogOutput
    {
        /// <summary>
        /// Writes the message with no line ending.
        /// </summary>
        /// <param name="Message">The message.</param>
        void Write(string Message);

        /// <summary>
        /// Writes the message as one line.
        /// </summary>
        /// <param name="Message">The message.</param>
        void WriteLine(string Message);
    }
}
