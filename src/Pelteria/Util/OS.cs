/*
 * Wraps the runtime's OperatingSystem checks; IsWindows is a platform guard, so analyzers accept
 * Windows-only calls it guards.
 */
using System;
using System.Runtime.Versioning;

namespace Pelteria.Util
{
    public static class OS
    {
        [SupportedOSPlatformGuard("windows")]
        public static bool IsWindows() => OperatingSystem.IsWindows();

        public static bool IsMacOS() => OperatingSystem.IsMacOS();

        public static bool IsLinux() => OperatingSystem.IsLinux();
    }
}
