/*
 * Writes timestamped text records to a log file named from an optional prefix and a capture time.
 * Open must succeed before records reach the file: it creates the writer and logs a start line,
 * and Close logs a stop line and then releases the writer. Each write method locks the instance,
 * adds the current UTC time in universal sortable form, and flushes at once. While no writer is
 * open, records are dropped, with a console notice only in an interactive session.
 */
using System;
using System.IO;
using System.Globalization;

namespace BRATEVEL.BTD200_Common
{
    // Class to record Debug/Event records in a log file, and optionally on the debug output
    public class DebugLogFile : IDisposable, IAnyLogOutput
    {
        /// <summary>
        /// Null until Open succeeds and again after Close; every write method checks it under the
        /// lock.
        /// </summary>
        private StreamWriter TW;

        public bool Open(string FolderPath, string prefix, DateTime LogFileTime, out string ErrMessage)
        {
            string Pathname;
            ErrMessage = "";

            // A non-empty prefix is joined to the time with a dot, so the prefix "Debug" gives a
            // name that starts "Debug." before the timestamp.
            if (prefix != "") prefix = prefix + ".";
            Pathname = prefix + LogFileTime.ToString("u", CultureInfo.InvariantCulture);
            // Colons in the time are removed because they are not allowed in Windows file names,
            // so "12:30:05" becomes "123005".
            Pathname = Pathname.Replace(":", "");
            Pathname = Path.Combine(FolderPath, Pathname + ".log");

            try
            {
                // Passing false means an existing file with the same name is overwritten, not
                // appended to.
                TW = new StreamWriter(Pathname, false);
            }
            catch (Exception e)
            {
                ErrMessage = "Unable to open new log file '" + Pathname + "':\n\rError " + e.Message;
                return (false);
            }
            WriteMessage("Starting Capture");
            return (true);
        }

        public void Close()
        {
            // Logged before the writer is closed, so the stop record still reaches the file.
            WriteMessage("Stopping Capture");

            lock (this)
            {
                if (TW != null)
                {
                    TW.Close();
                    TW = null;
                }
            }
        }

        public void Write(long PacketStart, string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    // PacketStart is written as lower-case hex with no padding, so 255 appears as
                    // "ff".
                    TW.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", Packet Start hex, " + PacketStart.ToString("x", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else if (Environment.UserInteractive == true)
                    Console.WriteLine("Logfile handle null!");
            }
        }

        public void WriteMessage(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    TW.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else if (Environment.UserInteractive == true)
                    Console.WriteLine("Logfile handle null!");
            }
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && TW != null)
            {
                TW.Close();
            }
        }
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        public void Write(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    // Unlike WriteLine, no line ending is added, so the next record continues on
                    // the same line unless Message supplies one.
                    TW.Write(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else if (Environment.UserInteractive == true)
                    Console.WriteLine("Logfile handle null!");
            }
        }

        public void WriteLine(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    TW.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else if (Environment.UserInteractive == true)
                    Console.WriteLine("Logfile handle null!");
            }
        }
    }
}
