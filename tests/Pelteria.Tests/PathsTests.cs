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
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                var paths = new Paths();
                paths.CheckAndCreateFolders();

                foreach (var folder in new[] { paths.PelteriaDataFolderUser, paths.PelteriaDataFolderShared, paths.LocalFTSDatabaseFolder, paths.DefaultResultsBackUpFolder })
                {
                    Assert.StartsWith(home + Path.DirectorySeparatorChar, folder);
                    Assert.True(Directory.Exists(folder), folder);
                }
                Assert.Equal((UnixFileMode)0b111_111_111, File.GetUnixFileMode(paths.PelteriaDataFolderShared));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
            }
        }
    }
}
