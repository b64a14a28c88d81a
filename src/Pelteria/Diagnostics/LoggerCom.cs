using System.IO;

namespace Pelteria.Diagnostics
{
    public static class LoggerCom
    {
        /// <summary>
        /// The communication log, rotated by Logger.CleanLogFiles.
        /// </summary>
        public static string LogCommFileName => Path.Combine(Paths.Def.PelteriaDataFolderUser, "log-comm.txt");
    }
}
