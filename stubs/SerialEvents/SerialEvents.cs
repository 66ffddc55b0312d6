// Stand-in for the serial receive event that Mono never raises. Mono's SerialPort takes bytes in
// (BytesToRead grows) but never raises DataReceived, so the program's serialPort1_DataReceived would
// never run. This launcher starts one background thread that raises the event on the program's port,
// SerialFrame.serialPort, whenever it is open with bytes waiting, then runs the program's own entry
// point. It builds beside the program, since the program reads BTD200.hex and writes its logs beside
// Application.ExecutablePath, which is then this launcher's exe.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace SerialEvents
{
    /// <summary>
    /// Runs the program with a thread that raises SerialPort.DataReceived.
    /// </summary>
    public static class SerialEventsLauncher
    {
        /// <summary>
        /// Mono's non-public SerialPort.OnDataReceived(SerialDataReceivedEventArgs).
        /// </summary>
        private static readonly MethodInfo onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived",
            BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);

        /// <summary>
        /// The arguments of the raised event: characters received.
        /// </summary>
        private static readonly object[] dataReceivedArgs = { typeof(SerialDataReceivedEventArgs).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialData) }, null).Invoke(new object[] { SerialData.Chars }) };

        /// <summary>
        /// True while the program runs.
        /// </summary>
        private static volatile bool running;

        /// <summary>
        /// Starts the raising thread, runs Program.Main, and stops the thread when it returns.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Thread Raiser = new Thread(RaiseDataReceived) { IsBackground = true, Name = "SerialEvents" };
            running = true;
            Raiser.Start();
            try
            {
                typeof(BTD200FirmwareUpdate.SerialFrame).Assembly.EntryPoint.Invoke(null, null);
            }
            finally
            {
                running = false;
                Raiser.Join();
            }
        }

        /// <summary>
        /// Raises DataReceived, one raise at a time, while the port is open with bytes waiting. The
        /// handler reads all that waits. A port closed between the check and the raise is skipped.
        /// </summary>
        private static void RaiseDataReceived()
        {
            while (running)
            {
                SerialPort Port = BTD200FirmwareUpdate.SerialFrame.serialPort;
                try
                {
                    if ((Port != null) && Port.IsOpen && (Port.BytesToRead > 0))
                    {
                        onDataReceived.Invoke(Port, dataReceivedArgs);
                    }
                }
                catch (Exception) when (!Port.IsOpen)
                {
                }
                Thread.Sleep(5);
            }
        }
    }
}
