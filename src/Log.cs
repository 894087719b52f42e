using System;
using System.IO;
using System.Windows.Forms;
using Valrolio;

namespace Valrolio
{
    /// <summary>
    /// This singleton class implements logging to a per-session file (and stdout).
    /// </summary>
    public class Log : IDisposable
    {
        public static string LogFolder { get; private set; }
        public static bool LogFileSupported { get; private set; }
        private StreamWriter mLogWriter;
        /* Used when dealing with controlled resources (as opposed to un-managed objects). */
        private bool mDisposed = false;
        private object mLogLock = new object();

        /// <summary>
        /// Private constructor. The single instance is created statically.
        /// </summary>
        private Log()
        {
            LogFolder = Utility.ApplicationLogFolder;
            LogFileSupported = true;

            // Create the log folder if it does not exist.
            if (!Directory.Exists(LogFolder))
                Directory.CreateDirectory(LogFolder);

            /* Open the log file for writing. */
            // Various parts of the log filename.
            string appName = Application.ProductName.ToLower().Replace(' ', '_');
            string timeStamp = DateTime.UtcNow.ToString("o");
            // Dashes and colons are swapped for underscores because colons are not allowed in
            // Windows file names.
            timeStamp = timeStamp.Replace('-', '_');
            timeStamp = timeStamp.Replace(':', '_');
            // Keeps everything before the fractional seconds, so "2024-05-01T10:20:30.1234567Z"
            // becomes "2024_05_01T10_20_30" and the trailing Z is added back below.
            timeStamp = timeStamp.Substring(0, timeStamp.IndexOf('.'));
            timeStamp += "Z";
            int session = Utility.GetSessionId();
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;

            // Find a unique filename for our log.
            int discriminator = 0;
            string logPath = null;
            do
            {
                // The name combines product, UTC time, hex process id, session id and a counter,
                // so two instances started in the same second still get different files.
                logPath = LogFolder + Path.DirectorySeparatorChar + appName + "_"
                        + timeStamp + "_" + pid.ToString("X") + "_" + session.ToString()
                        + "_" + discriminator.ToString() + ".txt";
                // Incremented after building the path, so the first candidate ends in "_0" and
                // each existing file moves on to the next number.
                discriminator++;
            } while (File.Exists(logPath));

            // Open the unique log file.
            FileStream stream = File.Open(
                    logPath,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.Read);
            // FileMode.Create truncates any file that appeared after the existence check;
            // FileShare.Read lets other programs read the log while it is open.
            mLogWriter = new StreamWriter(stream);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.mDisposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing && mLogWriter != null)
                {
                    mLogWriter.Close();
                    mLogWriter = null;
                }
            }
            // Set even when disposing is false, so a later Dispose(true) will not close the
            // writer.
            mDisposed = true;
        }

        private void PrintMessage(string level, string message)
        {
            // Serializes writes so lines from different threads are not interleaved; Flush keeps
            // the file current if the process ends abruptly.
            lock (mLogLock)
            {
                try
                {
                    // Write to the log file.
                    mLogWriter.WriteLine(DateTime.UtcNow.ToString("o") + "> <" + level + ">: " + message);
                    mLogWriter.Flush();
                }
                catch (Exception e)
                {
                    // Write failures, including a call after Dispose when the writer is null, go
                    // to stdout and are never rethrown to the caller.
                    Console.WriteLine("Error in PrintMessage: " + e.Message);
                }
            }
        }

        public static void Debug(string message)
        {
            // Always send the log to stdout.
            Console.WriteLine(message);

            sInstance.PrintMessage("DEBUG", message);
        }


        public static void Info(string message)
        {
            Console.WriteLine(message);

            // "INFO " has a trailing space so all level tags are five characters wide and the
            // messages line up.
            sInstance.PrintMessage("INFO ", message);
        }

        public static void Error(string message)
        {
            Console.WriteLine(message);

            sInstance.PrintMessage("ERROR", message);
        }

        /// <summary>
        /// Created when the type is first used, so the folder and file are set up before the first
        /// log call; an exception here makes every later Log call fail.
        /// </summary>
        private static Log sInstance = new Log();
    }
}
