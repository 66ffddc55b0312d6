namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Hands bytes read from the serial port to the form's thread.
    /// </summary>
    /// <param name="DispBytes">The bytes read.</param>
    public delegate void SerialDataDelegate(ref byte[] DispBytes);

    /// <summary>
    /// Hands a serial port error to the form's thread.
    /// </summary>
    /// <param name="e">The error.</param>
    public delegate void SerialErrorDelegate(ref System.IO.Ports.SerialErrorReceivedEventArgs e);
}
