/*
 * Builds each entry from the level character, thread number and text, optionally flattened to one
 * line and prefixed with a timestamp. It then appends the entry to the log file or to a file named
 * in the call.
 */
using System;
using System.IO;

namespace Pelteria.Diagnostics
{
    /// <summary>
    /// A log file written by this process alone; one lock keeps entries of its threads whole.
    /// </summary>
    public class LoggerInProcess : Logger
    {
        /// <summary>
        /// Static, so every instance in the process shares it and appends to any file never
        /// interleave.
        /// </summary>
        private static readonly object _writeSync = new object();

        private readonly bool _logDated;
        private readonly bool _compactLog;
        private readonly bool _plainTextExceptionLog;

        public LoggerInProcess(string logFileName, bool logDated, bool compactLog, bool plainTextExceptionLog)
            : base(logFileName)
        {
            _logDated = logDated;
            _compactLog = compactLog;
            _plainTextExceptionLog = plainTextExceptionLog;
        }

        public override void Log(string logData, char logLevel, string fileName = null)
        {
            if (_compactLog && logData != null)
            {
                // CRLF is replaced first so it becomes one space, not two: "a\r\nb" gives "a b".
                logData = logData.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            }

            var entry = logLevel + " " + GetThreadNumber() + " " + logData + Environment.NewLine;
            if (_logDated)
            {
                entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + entry;
            }

            lock (_writeSync)
            {
                File.AppendAllText(fileName ?? _LogFileName, entry);
            }
        }

        protected override string ExceptionText(Exception ex)
        {
            // Plain-text mode writes the full ToString with its stack trace; otherwise only the
            // type name and message.
            return _plainTextExceptionLog ? ex.ToString() : ex.GetType().FullName + ": " + ex.Message;
        }
    }
}
