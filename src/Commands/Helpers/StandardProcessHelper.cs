/*
 * Runs an executable without a window, captures its standard output and error asynchronously line
 * by line, and returns the exit code along with both texts. ExecuteProcess polls until the process
 * exits. It then waits, up to the given time per stream, for each stream's end signal so trailing
 * lines are collected before the buffers are read. ProcessExecutionResult turns the outcome into a
 * single log line.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal class StandardProcessHelper
    {
        #region Private fields

        private static readonly TimeSpan DefaultOutputWaitTime = TimeSpan.FromMinutes(2);

        private static char[] TrimChars = new char[] {' ', '\t', '\r', '\n' };

        /// <summary>
        /// Also strips periods at either end, so GetLogMessage can append its own period without
        /// doubling it.
        /// </summary>
        private static char[] TrimCharsWithDot = new char[] { ' ', '\t', '\r', '\n', '.' };

        #endregion

        #region Internal methods

        /// <summary>
        /// Result of process after finished executing.
        /// </summary>
        public class ProcessExecutionResult
        {
            public int ExitCode;

            public string StandardError;

            public string StandardOutput;

            /// <summary>
            /// Empty streams are left out. For example, exit code 1 with output "Done." plus a line
            /// break and no error output gives "Exit code: 1. Output: Done."
            /// </summary>
            public string GetLogMessage()
            {
                return "Exit code: " + ExitCode.ToString() + "." + 
                    (String.IsNullOrEmpty(StandardOutput) ? "" : (" Output: " + StandardOutput.Trim(TrimCharsWithDot) + ".")) + 
                    (String.IsNullOrEmpty(StandardError) ?  "" : (" Err: " + StandardError.Trim(TrimCharsWithDot) + "."));
            }
        }

        /// <summary>
        /// Execute process and wait for it's completion.
        /// </summary>
        public static ProcessExecutionResult ExecuteProcess(string exePath, string arguments, TimeSpan waitTimeForFinalOutputData)
        {
            ProcessExecutionResult ret = new ProcessExecutionResult();

            using (Process process = new Process())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // Redirecting standard streams requires UseShellExecute to be false.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = exePath;
                startInfo.Arguments = arguments;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                process.StartInfo = startInfo;

                var output = new StringBuilder();
                var error = new StringBuilder();

                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    process.OutputDataReceived += (sender, e) =>
                    {
                        // A null Data marks the end of the output stream, which releases the
                        // matching wait after exit.
                        if (e.Data == null)
                        {
                            try
                            {
                                outputWaitHandle.Set();
                            }
                            catch { }
                        }
                        else
                        {
                            output.AppendLine(e.Data);
                        }
                    };

                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            try
                            {
                                errorWaitHandle.Set();
                            }
                            catch { }
                        }
                        else
                        {
                            error.AppendLine(e.Data);
                        }
                    };

                    process.Start();

                    // Both streams are read asynchronously, so neither pipe can fill up and block
                    // the child while the other one is being read.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // This wait has no limit; waitTimeForFinalOutputData applies only to the
                    // stream waits after exit.
                    while (!process.HasExited)
                    {
                        Thread.Sleep(50);
                    }

                    ret.ExitCode = process.ExitCode;

                    // Each wait is bounded separately, so the worst case adds twice the given
                    // time. A timed-out wait still keeps whatever lines arrived before it.
                    outputWaitHandle.WaitOne(waitTimeForFinalOutputData);
                    errorWaitHandle.WaitOne(waitTimeForFinalOutputData);
                }

                ret.StandardError = error.ToString();
                ret.StandardOutput = output.ToString();
            }

            return ret;
        }

        #endregion
    }
}
