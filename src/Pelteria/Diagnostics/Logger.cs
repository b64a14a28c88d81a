using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Pelteria.Diagnostics
{
    public abstract class Logger
    {
        /// <summary>
        /// Shared by the whole process. The status file is "log-th-status.txt", the same file
        /// CheckTerminatedAbruptly backs up.
        /// </summary>
        public static CrashMarker CrashMarker { get; private set; }

        public static Dictionary<LogLevel, char> LogLevelChar = new Dictionary<LogLevel, char>()
        {
            { LogLevel.Info, 'I' },
            { LogLevel.Warning, 'W' },
            { LogLevel.Error, 'E' },
            { LogLevel.Debug, 'D' }
        };

        private static readonly object _qLogLock = new object();
        /// <summary>
        /// QLog keeps only the newest 1000 entries in memory; older ones are dropped from the
        /// front.
        /// </summary>
        private const int QLogMaxLength = 1000;
        private static readonly Queue<string> _queue = new Queue<string>();

        /// <summary>
        /// Static loggers are created in a fixed order from Paths.Def, so the first use of Logger
        /// also constructs Paths.
        /// </summary>
        static Logger()
        {
            _loggerCommon = new LoggerInProcess(Path.Combine(Paths.Def.PelteriaDataFolderUser, "log.txt"),
                                                logDated: true, compactLog: true, plainTextExceptionLog: true
                                                );
            _loggerHostSubprocess = new LoggerMultiProcess(Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-host.txt"));
            _loggerDirectUrlComparison = new LoggerInProcess(Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-url-comp.txt"),
                                                logDated: false, compactLog: false, plainTextExceptionLog: true
                                                );
            _loggerSearchEnginesReport = new LoggerInProcess(Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-se-rep.txt"),
                                                logDated: false, compactLog: false, plainTextExceptionLog: true
                                                );

            // Has no file name; this is the debug-only logger.
            _loggerDebug = new LoggerInProcess(logFileName: null, logDated: false, compactLog: false, plainTextExceptionLog: true);
            CrashMarker = new CrashMarker(Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-th-status.txt"), slots: 500, slotSize: 64);
        }

        protected string _LogFileName;

        protected Logger(string logFileName)
        {
            _LogFileName = logFileName;
        }

        public string FileName => _LogFileName;

        protected string GetThreadNumber()
        {
            return "T" + Thread.CurrentThread.ManagedThreadId;
        }

        public void Log(string logData, LogLevel level = LogLevel.Info, string fileName = null)
        {
            Log(logData, LevelChar(level), fileName);
        }

        public abstract void Log(string logData, char logLevel, string fileName = null);

        private static Logger _loggerCommon;
        public static Logger Default
        {
            get { return _loggerCommon; }
            set { _loggerCommon = value; }
        }

        private static readonly Logger _loggerHostSubprocess;
        public static Logger LoggerPelteriaHost
        {
            get { return _loggerHostSubprocess; }
        }


        #region QLog
        public static void QLog(string log)
        {
            lock (_qLogLock)
            {
                // Frame 1 is the caller of QLog, so each entry is labelled with the method that
                // logged it.
                var methodName = new StackFrame(1).GetMethod().Name;
                _queue.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + methodName + ": " + log);
                if (_queue.Count > QLogMaxLength) _queue.Dequeue();
            }

        }

        public static string GetQLogText()
        {
            StringBuilder _inText = new StringBuilder();
            lock (_qLogLock)
            {
                // Newest entries first.
                foreach (var s in _queue.Reverse()) _inText.AppendLine(s);
            }
            return _inText.ToString();
        }
        #endregion

        #region Log methods
        internal static void WriteLogGlobalStats(string logData)
        {
            // Appends with a "---" separator and no trailing newline, so the next entry starts
            // right after "---".
            File.AppendAllText(System.IO.Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-global-stats.txt"), logData + "\r\n" + "---");
        }


        public static void Log(string log)
        {
            Logger.Log(log, logType: LogType.Common, logLevel: LogLevel.Info);
        }

        public static void Error(params string[] log)
        {
            Logger.Log(string.Join("|", log), logType: LogType.Common, logLevel: LogLevel.Error);
        }

        public static void Warn(params string[] log)
        {
            Logger.Log(string.Join("|", log), logType: LogType.Common, logLevel: LogLevel.Warning);
        }

        public static void Info(params string[] log)
        {
            Logger.Log(string.Join("|", log), logType: LogType.Common, logLevel: LogLevel.Info);
        }

        public static void Dbg(params string[] log)
        {
            Logger.Log(string.Join("|", log), logType: LogType.Common, logLevel: LogLevel.Debug);
        }


        #region Debug logs

        //It's necessary conditional compiling symbols in csproj (DEBUG), otherwise is not compiled
        //(1)
        public void Dbg(string log)
        {
#if DEBUG
            Log(log, LogLevel.Debug);
#endif
        }

        //(2)
        [Conditional("DEBUG")]
        public static void LogDebug(string log, string fileName)
        {
            // Calls to this method are removed from builds without the DEBUG symbol.
            _loggerCommon.Log(log, LogLevel.Debug, fileName);
        }

        #endregion

        #region Main Log generic method
        public enum LogType
        {
            Common,
            DirectUrlComparison,
            SearchEnginesReport,
            Communication
        }

        /// <summary>
        /// The URL-comparison and search-engine report logs always write at Info and ignore
        /// logLevel; the other types go to the common log.
        /// </summary>
        public static void Log(string log, Logger.LogType logType, LogLevel logLevel = LogLevel.Info)
        {
            if (logType == LogType.DirectUrlComparison)
            {
                _loggerDirectUrlComparison.Log(log, LogLevel.Info);
                return;
            }

            if (logType == LogType.SearchEnginesReport)
            {
                _loggerSearchEnginesReport.Log(log, LogLevel.Info);
                return;
            }

            _loggerCommon.Log(log, logLevel);
        }
        #endregion


        private static readonly Logger _loggerDirectUrlComparison;
        private static readonly Logger _loggerSearchEnginesReport;
        #endregion


        private static readonly Logger _loggerDebug;


        public static void LogSubProcess(string log)
        {
            _loggerHostSubprocess.Log(log, LogLevel.Info);
        }

        public static string Log(Exception ex, string optMsg = "")
        {
            return _loggerCommon.Log(ex, optMsg);
        }

        /// <summary>
        /// Writes optMsg and the exception at level Error and returns the text written.
        /// </summary>
        public string Log(Exception ex, string optMsg, string fileName = null)
        {
            var text = optMsg + " " + ExceptionText(ex);
            Log(text, LogLevel.Error, fileName);
            return text;
        }

        protected virtual string ExceptionText(Exception ex)
        {
            return ex.ToString();
        }

        #region Util methods


        /// <summary>
        /// Each oversized log is renamed to ".old", replacing any earlier one. Limits are 9 MiB for
        /// the common, host and URL-comparison logs and 3,000,000 bytes for the communication and
        /// search-engine logs.
        /// </summary>
        internal static void CleanLogFiles()
        {
            try
            {
                var logF = new System.IO.FileInfo(_loggerCommon.FileName);
                if (logF.Exists && logF.Length > 9 * 1024 * 1024)
                {
                    Paths.RenameOverwriteFile(_loggerCommon.FileName, _loggerCommon.FileName + ".old");
                }

                logF = new System.IO.FileInfo(LoggerCom.LogCommFileName);
                if (logF.Exists && logF.Length > 3000000)
                {
                    Paths.RenameOverwriteFile(LoggerCom.LogCommFileName, LoggerCom.LogCommFileName + ".old");
                }

                logF = new System.IO.FileInfo(_loggerHostSubprocess.FileName);
                if (logF.Exists && logF.Length > 9 * 1024 * 1024)
                {
                    Paths.RenameOverwriteFile(_loggerHostSubprocess.FileName, _loggerHostSubprocess.FileName + ".old");
                }

                logF = new System.IO.FileInfo(_loggerDirectUrlComparison.FileName);
                if (logF.Exists && logF.Length > 9 * 1024 * 1024)
                {
                    Paths.RenameOverwriteFile(_loggerDirectUrlComparison.FileName, _loggerDirectUrlComparison.FileName + ".old");
                }

                logF = new System.IO.FileInfo(_loggerSearchEnginesReport.FileName);
                if (logF.Exists && logF.Length > 3000000)
                {
                    Paths.RenameOverwriteFile(_loggerSearchEnginesReport.FileName, _loggerSearchEnginesReport.FileName + ".old");
                }
            }
            catch (Exception ex)
            {
                Log(ex, "CleanLogFiles");
            }
        }

        protected static char LevelChar(LogLevel level)
        {
            // Levels with no entry map to 'U'.
            if (!LogLevelChar.TryGetValue(level, out var c))
                return 'U';
            return c;
        }
        #endregion
    }
}
