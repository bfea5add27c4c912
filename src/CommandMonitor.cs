/*
 * Implements IMonitor by formatting each message and writing it to the Windows event log under the
 * source given at construction. Each entry is prefixed with its level and, when one is set, the
 * request id.
 */
using System;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Core.Commands;

namespace BelvoVik.Tac.ClientServices.Core
{
    /// <summary>
    /// Writes the core's log entries to the event log under the given source.
    /// </summary>
    internal class CommandMonitor : IMonitor
    {
        private readonly string _source;

        public CommandMonitor(string source)
        {
            _source = source;
        }

        public string RequestId { get; set; }

        public void Debug(string format, params object[] args)
        {
            // Debug and Info share the Information entry type; only the text prefix tells them
            // apart.
            Write(EventLogEntryType.Information, "Debug", format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write(EventLogEntryType.Information, "Info", format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Write(EventLogEntryType.Warning, "Warning", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(EventLogEntryType.Error, "Error", format, args);
        }

        private void Write(EventLogEntryType type, string level, string format, object[] args)
        {
            // With no arguments the format is written as is, so braces in it cannot make
            // string.Format throw. For example, Debug("got {0}", 5) with RequestId "r1" writes
            // "Debug: [r1] got 5".
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            string requestId = RequestId;

            if (!string.IsNullOrEmpty(requestId))
            {
                message = "[" + requestId + "] " + message;
            }

            EventLog.WriteEntry(_source, level + ": " + message, type);
        }
    }
}
