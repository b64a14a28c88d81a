/*
 * Checks Paths: folder creation under HOME with an open shared folder, detection of an abrupt last
 * run through the running marker file, rotation and deletion during temp cleanup, and the
 * overwrite and delete helpers.
 */
using Pelteria.Diagnostics;
using System;
using System.IO;
using System.Runtime.Versioning;
using Xunit;

namespace Pelteria.Tests
{
    public class PathsTests
    {
        [Fact]
        [SupportedOSPlatform("linux")]
        public void CheckAndCreateFolders_CreatesEveryFolderUnderHomeWithSharedOpenToAll()
        {
            var home = Directory.CreateTempSubdirectory("home-").FullName;
            var oldHome = Environment.GetEnvironmentVariable("HOME");
            // Points HOME at an empty folder for this test only; the finally block restores the
            // old value.
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                // A new instance, not Paths.Def, so the folders are derived from the changed HOME.
                var paths = new Paths();
                paths.CheckAndCreateFolders();

                foreach (var folder in new[] { paths.PelteriaDataFolderUser, paths.PelteriaDataFolderShared, paths.LocalFTSDatabaseFolder, paths.DefaultResultsBackUpFolder })
                {
                    Assert.StartsWith(home + Path.DirectorySeparatorChar, folder);
                    Assert.True(Directory.Exists(folder), folder);
                }
                // 0b111_111_111 is octal 777: read, write and execute for owner, group and others.
                Assert.Equal((UnixFileMode)0b111_111_111, File.GetUnixFileMode(paths.PelteriaDataFolderShared));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
            }
        }

        [Fact]
        public void CheckTerminatedAbruptly_TrueWhenMarkerLeftAndCopiesThreadStatus()
        {
            var folder = Path.GetDirectoryName(Logger.Default.FileName);
            var running = Path.Combine(folder, "pelteria-running.tmp");
            Assert.NotNull(Logger.CrashMarker);
            // Removing the marker first makes the next call look like a start after a clean end.
            Paths.DeleteFileSafe(running);

            // The first call creates the running marker and returns false without copying thread
            // status.
            Assert.False(Paths.Def.CheckTerminatedAbruptly());
            Assert.True(File.Exists(running));
            Assert.Empty(Directory.GetFiles(folder, "log-th-status-abruptly*.txt"));

            // The marker is still there, as after a crash, so the call returns true and copies the
            // status file once.
            Assert.True(Paths.Def.CheckTerminatedAbruptly());
            Assert.Single(Directory.GetFiles(folder, "log-th-status-abruptly*.txt"));
            Paths.DeleteFileSafe(running);
        }

        [Fact]
        public void CleanOldTempFiles_RotatesBigLogAndDeletesOldTempAndAnalysisFiles()
        {
            var log = Logger.Default.FileName;
            // 9 × 1024 × 1024 + 1 = 9437185 bytes, one byte over 9 MiB; cleanup moves the log to a
            // ".old" file intact.
            File.WriteAllBytes(log, new byte[9 * 1024 * 1024 + 1]);
            var oldTemp = Path.Combine(Paths.TempDir, "dtpl_old");
            var newTemp = Path.Combine(Paths.TempDir, "dtpl_new");
            var analysis = Path.Combine(Paths.Def.PelteriaDataFolderUser, "analysis.xml");
            File.WriteAllText(oldTemp, "");
            // A dtpl_ file created eight days ago is deleted, while a new one stays.
            File.SetCreationTime(oldTemp, DateTime.Now.AddDays(-8));
            File.WriteAllText(newTemp, "");
            File.WriteAllText(analysis, "");

            Paths.CleanOldTempFiles();

            Assert.False(File.Exists(log));
            Assert.Equal(9 * 1024 * 1024 + 1, new FileInfo(log + ".old").Length);
            Assert.False(File.Exists(oldTemp));
            Assert.True(File.Exists(newTemp));
            Assert.False(File.Exists(analysis));
        }

        [Fact]
        public void FileHelpers_OverwriteTargetsAndDeleteReadOnly()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            string F(string name) => Path.Combine(folder, name);
            File.WriteAllText(F("a"), "a");
            File.WriteAllText(F("b"), "b");
            File.WriteAllText(F("c"), "c");

            Paths.RenameOverwriteFile(F("a"), F("b"));
            Assert.False(File.Exists(F("a")));
            Assert.Equal("a", File.ReadAllText(F("b")));

            // A missing source leaves the target unchanged instead of throwing.
            Paths.RenameOverwriteFile(F("missing"), F("b"));
            Assert.Equal("a", File.ReadAllText(F("b")));

            Paths.CopyOverwriteFile(F("c"), F("b"));
            Assert.Equal("c", File.ReadAllText(F("b")));

            File.SetAttributes(F("c"), FileAttributes.ReadOnly);
            // Deletion succeeds even on a read-only file.
            Paths.DeleteFileSafe(F("c"));
            Assert.False(File.Exists(F("c")));
        }
    }
}
