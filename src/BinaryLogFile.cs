/*
 * Records raw bytes to a file named from a capture time with a ".RAW.log" suffix. Open creates the
 * file and keeps its path for GetPathName. Write appends each buffer unchanged and flushes it.
 * Close releases the writer, after which writes only print a console notice.
 */
using System;
using System.IO;

namespace BTD200FirmwareUpdate
{
    // Class to record RAW data passing through the application in a log file.
    public class BinaryLogFile : IDisposable
    {
        private BinaryWriter BW;
        private String FPath = "";

        public BinaryLogFile()
        {
        }

        // Open the file and return the path
        public Boolean Open(String FolderPath, DateTime LogFileTime, out String ErrMessage)
        {
            ErrMessage = "";
            FPath = LogFileTime.ToString("u");
            FPath = FPath.Replace(":", "");
            FPath = Path.Combine(FolderPath, FPath + ".RAW.log");
            try
            {
                // FileMode.Create replaces any file already at this path.
                BW = new BinaryWriter(File.Open(FPath, FileMode.Create));
            }
            catch (Exception e)
            {
                ErrMessage = "Unable to open new log file '" + FPath + "':\n\rError " + e.Message;
                return (false);
            }
            return (true);
        }

        public void Close()
        {
            // Nulling the writer makes a second Close harmless and sends later writes to the
            // console notice.
            if (BW != null)
            {
                BW.Close();
                BW = null;
            }
        }

        public void Write(ref Byte[] DispBytes)
        {
            if (BW != null)
            {
                // Bytes are written as they are, with no length or timestamp, so the file is a
                // plain concatenation of every buffer passed in.
                BW.Write(DispBytes);
                BW.Flush();
            }
            else
                Console.WriteLine("Logfile handle null!");
        }

        public String GetPathName()
        {
            return (FPath);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && BW != null)
            {
                BW.Close();
            }
        }
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
