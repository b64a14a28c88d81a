using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share Logger's files and the process environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelteria.Tests
{
    /// <summary>
    /// Points HOME and TMPDIR at a new folder before Paths.Def is built, so the tests write only
    /// there.
    /// </summary>
    internal static class TestHome
    {
        [ModuleInitializer]
        internal static void Init()
        {
            var home = Directory.CreateTempSubdirectory("pelteria-tests-").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName);
        }
    }
}
