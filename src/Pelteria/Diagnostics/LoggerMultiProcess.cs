using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Pelteria.Diagnostics
{
    /// <summary>
    /// A log file that several processes of the program append to. Each append holds a named mutex
    /// taken from the file's full path, so entries of different processes never mix.
    /// </summary>
    public class LoggerMultiProcess : Logger
    {
        public LoggerMultiProcess(string logFileName)
            : base(logFileName)
        {
        }

        public override void Log(string logData, char logLevel, string fileName = null)
        {
            var path = Path.GetFullPath(fileName ?? _LogFileName);
            var entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + logLevel + " P" + Environment.ProcessId
                        + " " + GetThreadNumber() + " " + logData + Environment.NewLine;

            // A path is not a valid mutex name everywhere, so the name is a hash of it.
            var mutexName = "Pelteria.Log." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
            using (var mutex = new Mutex(false, mutexName))
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // A process ended while holding it; the mutex is now owned by this thread.
                }

                try
                {
                    File.AppendAllText(path, entry);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
