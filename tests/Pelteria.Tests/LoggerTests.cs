/*
 * Checks Logger's outputs: the dated, one-line common log and its level letters, exception
 * entries, the file used for each log type, whole entries from concurrent multi-process appends,
 * the in-memory queue log and the global statistics file. Each test tags its lines with a fresh
 * GUID so they can be found in the shared log.
 */
using Pelteria.Diagnostics;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Pelteria.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Timestamp prefix of dated entries, to the millisecond.
        /// </summary>
        private const string Dated = @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ";

        private static string[] LinesWith(string file, string text)
        {
            return File.ReadAllLines(file).Where(l => l.Contains(text)).ToArray();
        }

        [Fact]
        public void CommonLog_AddsDatedOneLineEntriesWithTheirLevel()
        {
            var id = Guid.NewGuid().ToString("N");
            Logger.Info("info", id);
            Logger.Error("error", id);
            Logger.Log("log|" + id);
            Logger.Default.Log("warn|" + id, LogLevel.Warning);
            Logger.Info("multi\r\nline\nentry", id);

            var entries = LinesWith(Logger.Default.FileName, id).Select(l => Regex.Replace(l, Dated + @"(\w) T\d+ (.*)\|" + id + "$", "$1 $2"));
            Assert.Equal(new[] { "I info", "E error", "I log", "W warn", "I multi line entry" }, entries);
        }

        [Fact]
        public void ExceptionLog_ReturnsAndWritesMessageTypeAndText()
        {
            var id = Guid.NewGuid().ToString("N");
            // The returned text starts with the message, then the exception type and message; the
            // same text is logged at level E.
            var text = Logger.Log(new InvalidOperationException(id), "msg");

            Assert.StartsWith("msg System.InvalidOperationException: " + id, text);
            Assert.Matches(Dated + @"E T\d+ msg System.InvalidOperationException: " + id, Assert.Single(LinesWith(Logger.Default.FileName, id)));
        }

        [Fact]
        public void LogTypes_UrlComparisonAndSearchEnginesHaveTheirOwnFiles()
        {
            var id = Guid.NewGuid().ToString("N");
            var folder = Path.GetDirectoryName(Logger.Default.FileName);
            Logger.Log("url " + id, Logger.LogType.DirectUrlComparison);
            Logger.Log("engines " + id, Logger.LogType.SearchEnginesReport);
            Logger.Log("comm " + id, Logger.LogType.Communication);

            // These two files have no timestamp prefix, unlike the common log, while Communication
            // entries go to the common log.
            Assert.Matches(@"^I T\d+ url ", Assert.Single(LinesWith(Path.Combine(folder, "log-url-comp.txt"), id)));
            Assert.Matches(@"^I T\d+ engines ", Assert.Single(LinesWith(Path.Combine(folder, "log-se-rep.txt"), id)));
            Assert.Contains("comm " + id, Assert.Single(LinesWith(Logger.Default.FileName, id)));
        }

        [Fact]
        public void HostLog_KeepsEveryEntryWholeWhenWrittenAtOnce()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log-host.txt");
            Parallel.For(0, 4, t =>
            {
                // Each thread has its own logger instance, so only the cross-process mutex keeps
                // the 2000-character entries apart.
                var logger = new LoggerMultiProcess(file);
                for (int i = 0; i < 50; i++)
                {
                    logger.Log(new string((char)('a' + t), 2000), LogLevel.Info);
                }
            });

            var lines = File.ReadAllLines(file);
            Assert.Equal(200, lines.Length);
            // 4 threads × 50 entries must give 200 lines, each one letter repeated 2000 times with
            // no mixing.
            Assert.All(lines, l => Assert.Matches(Dated + @"I P\d+ T\d+ ([a-d])\1{1999}$", l));
        }

        [Fact]
        public void Dbg_WritesDebugEntryInDebugBuild()
        {
            var id = Guid.NewGuid().ToString("N");
            Logger.Default.Dbg(id);

            Assert.Matches(Dated + @"D T\d+ ", Assert.Single(LinesWith(Logger.Default.FileName, id)));
        }

        [Fact]
        public void QLog_KeepsNewestThousandNewestFirstWithCaller()
        {
            for (int i = 0; i < 1005; i++)
            {
                Logger.QLog("q" + i);
            }

            var lines = Logger.GetQLogText().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(1000, lines.Length);
            Assert.EndsWith(nameof(QLog_KeepsNewestThousandNewestFirstWithCaller) + ": q1004", lines[0]);
            Assert.EndsWith(": q5", lines[999]);
        }

        [Fact]
        public void WriteLogGlobalStats_AppendsEntriesSeparatedByDashes()
        {
            var file = Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-global-stats.txt");
            Logger.WriteLogGlobalStats("one");
            Logger.WriteLogGlobalStats("two");

            // Each entry is followed by CRLF and three dashes; the file is expected to start empty
            // under the fresh HOME.
            Assert.Equal("one\r\n---two\r\n---", File.ReadAllText(file));
        }
    }
}
