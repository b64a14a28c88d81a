using Pelteria.Diagnostics;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Pelteria.Tests
{
    public class LoggerTests
    {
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

            var lines = LinesWith(Logger.Default.FileName, id);
            Assert.Collection(lines,
                l => Assert.Matches(Dated + @"I T\d+ info\|" + id + "$", l),
                l => Assert.Matches(Dated + @"E T\d+ error\|" + id + "$", l),
                l => Assert.Matches(Dated + @"I T\d+ log\|" + id + "$", l),
                l => Assert.Matches(Dated + @"W T\d+ warn\|" + id + "$", l),
                l => Assert.Matches(Dated + @"I T\d+ multi line entry\|" + id + "$", l));
        }

        [Fact]
        public void ExceptionLog_ReturnsAndWritesMessageTypeAndText()
        {
            var id = Guid.NewGuid().ToString("N");
            var text = Logger.Log(new InvalidOperationException("boom " + id), "msg");

            Assert.Contains("msg", text);
            Assert.Contains("System.InvalidOperationException", text);
            Assert.Contains("boom " + id, text);
            var line = Assert.Single(LinesWith(Logger.Default.FileName, id));
            Assert.Matches(Dated + @"E T\d+ msg System.InvalidOperationException: boom " + id, line);
        }

        [Fact]
        public void LogTypes_UrlComparisonAndSearchEnginesHaveTheirOwnFiles()
        {
            var id = Guid.NewGuid().ToString("N");
            var folder = Path.GetDirectoryName(Logger.Default.FileName);
            Logger.Log("url " + id, Logger.LogType.DirectUrlComparison);
            Logger.Log("engines " + id, Logger.LogType.SearchEnginesReport);
            Logger.Log("comm " + id, Logger.LogType.Communication);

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
                var logger = new LoggerMultiProcess(file);
                for (int i = 0; i < 50; i++)
                {
                    logger.Log(t + "-" + i + " " + new string((char)('a' + t), 2000), LogLevel.Info);
                }
            });

            var lines = File.ReadAllLines(file);
            Assert.Equal(200, lines.Length);
            Assert.All(lines, l => Assert.Matches(Dated + @"I P\d+ T\d+ (\d)-\d+ ([a-d])\2{1999}$", l));
            for (int t = 0; t < 4; t++)
            {
                Assert.Equal(50, lines.Count(l => l.Contains(" " + t + "-") && l.EndsWith((char)('a' + t))));
            }
        }

        [Fact]
        public void Dbg_WritesDebugEntryInDebugBuild()
        {
            var id = Guid.NewGuid().ToString("N");
            Logger.Default.Dbg("dbg " + id);

            Assert.Matches(Dated + @"D T\d+ dbg ", Assert.Single(LinesWith(Logger.Default.FileName, id)));
        }
    }
}
