/*
 * Formats an exception's type, message, stack trace and each inner exception into one text and
 * sends it to the event log through a CommandMonitor. If that throws, the text is appended with a
 * UTC timestamp and the logging error to a file beside the process executable. A null exception
 * writes nothing, and errors in the file fallback are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    static class Helper
    {
        #region Public Methods

        /// <summary>
        /// Writes exception to event log
        /// </summary>
        /// <param name="error"></param>
        public static void WriteErrorToEventLog(Exception error)
        {
            if (error == null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Dump of exception type '{0}'\r\n", error.GetType().FullName);
            sb.AppendFormat("Exception Message: {0}\r\n", error.Message);
            sb.AppendFormat("Stack trace: {0}\r\n", error.StackTrace);

            // Each inner exception is written with its ToString, which includes that exception's
            // own message and stack trace.
            for (Exception inner = error.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.AppendFormat("Inner exception: {0}\r\n", inner);
            }
            try
            {
                var cmdMon = new CommandMonitor("EngineEventSource");
                cmdMon.Error(sb.ToString(), false);
            }
            catch (Exception logError)
            {
                // Locking on the type serializes fallback writes within this process, so entries
                // from concurrent callers do not interleave in the file.
                lock (typeof(Helper))
                {
                    try
                    {
                        var fileName = "TAC-CS-COR-ERR.log";
                        using (var currentProcess = Process.GetCurrentProcess())
                        {
                            // The log goes into the main module's directory. If resolving it
                            // throws, the empty catch below drops the entry.
                            fileName = Path.Combine(new FileInfo(currentProcess.MainModule.FileName).DirectoryName, fileName);
                        }
                        // The timestamp looks like "3/7/2021 14:05:09.1234567", in UTC, and is
                        // followed by the dump and then the logging error.
                        File.AppendAllText(fileName, DateTime.UtcNow.ToString("M/d/yyyy HH:mm:ss.fffffff") + ": " + sb + "\r\n\r\nLog error: " + logError + "\r\n\r\n\r\n");
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
    }
}
