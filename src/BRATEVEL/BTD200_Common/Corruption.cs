namespace BRATEVEL.BTD200_Common
{
    /// <summary>
    /// Test corruption of serial frames. Made with no settings, as the program makes it, it
    /// corrupts nothing: every frame passes unchanged and every received frame is kept.
    /// </summary>
    public class Corruption
    {
        /// <summary>
        /// Corrupts the frame. Called on each frame after its CRC is added.
        /// </summary>
        /// <param name="Frame">The frame.</param>
        /// <returns>The frame to send.</returns>
        public byte[] CorruptFrame(byte[] Frame)
        {
            return Frame;
        }

        /// <summary>
        /// Decides whether a received frame is kept.
        /// </summary>
        /// <returns><c>true</c> to keep the frame.</returns>
        public bool KeepFrame()
        {
            return true;
        }
    }
}
