/*
 * Holds the process-wide cancellation source and the Paths object, whose constructor works out
 * every data, tool and configuration path once from the OS and the entry assembly name. Paths.Def
 * is built when the type is initialized, and the logger's static setup reads its user folder.
 * CheckAndCreateFolders then creates the folders on disk, and the static helpers rename, copy and
 * delete files while swallowing any exceptions. CheckTerminatedAbruptly uses a marker file in the
 * user folder to detect a previous run that left it behind, and backs up the thread-status files
 * when it finds one.
 */
using Pelteria.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace Pelteria
{
    /// <summary>
    /// Stop cancels the shared source. Any source made by CreateLinkedTokenSource is cancelled with
    /// it, and disposing such a linked source is up to its caller.
    /// </summary>
    public static class AppLifetime
    {
        public static readonly CancellationTokenSource Cts = new();
        public static CancellationToken Token => Cts.Token;

        public static void Stop() => Cts.Cancel();

        public static CancellationTokenSource CreateLinkedTokenSource()
            => CancellationTokenSource.CreateLinkedTokenSource(Token);
    }


    public class Paths
    {
        public readonly string PelteriaExecutableFolderPath;
        public readonly string PelteriaExecutableFullPath;

        public readonly string PelteriaDataFolderUser;
        public readonly string PelteriaDataFolderShared;

        public readonly string DataSharedFileName;
        public readonly string DataSharedFileNameRedundancy;
        public readonly string DataFileName;

        public readonly string LibPath;

        public readonly string AbiwordExecutable;

        public readonly string DocToTextExecutable;
        public readonly string PdfToTextExecutable;
        

        public readonly string LocalFTSDatabaseFolder;
        public readonly string DefaultLocalFTSDatabase;

        public readonly string DefaultLocalAnalysisDatabase;

        public readonly string DefaultResultsBackUpFolder;

        public readonly string SearchEnginesConfigurationAppDataFile;
        public readonly string SearchEnginesConfigurationInstallationFile;
        public readonly string SearchEnginesConfigurationDevProjectFile;

        public Paths()
        {
            // Falls back to the executing assembly when there is no entry assembly.
            PelteriaExecutableFolderPath = new System.IO.FileInfo(
                (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location)
                .DirectoryName;

            if (Util.OS.IsWindows())
            {
                // The executable name depends on the entry assembly name, and only Windows adds
                // ".exe".
                if ("SearcherBot".Equals(Assembly.GetEntryAssembly()?.GetName()?.Name))
                {
                    PelteriaExecutableFullPath = System.IO.Path.Combine(PelteriaExecutableFolderPath, "SearcherBot.exe");
                }
                else
                {
                    PelteriaExecutableFullPath = System.IO.Path.Combine(PelteriaExecutableFolderPath, "PelteriaDesktopNet.exe");
                }
            }
            else
            {
                //Linux, MacOS
                if ("SearcherBot".Equals(Assembly.GetEntryAssembly()?.GetName()?.Name))
                {
                    PelteriaExecutableFullPath = System.IO.Path.Combine(PelteriaExecutableFolderPath, "SearcherBot");
                }
                else
                {
                    PelteriaExecutableFullPath = System.IO.Path.Combine(PelteriaExecutableFolderPath, "PelteriaDesktopNet");
                }
            }

            //Data folders and files
            PelteriaDataFolderUser = DetectWritableUserDataFolder();
            // Both folders are only computed here. They are neither created nor tested until
            // CheckAndCreateFolders runs.
            PelteriaDataFolderShared = DetectWritableSharedFolder();
            if (Util.OS.IsLinux())
            {
                Console.WriteLine($"PelteriaDataFolderUser: {PelteriaDataFolderUser}");
                Console.WriteLine($"PelteriaDataFolderShared: {PelteriaDataFolderShared}");
            }

            DataSharedFileName = System.IO.Path.Combine(PelteriaDataFolderShared, "data.xml");
            // The shared data file has a second copy under a different name in the per-user
            // folder.
            DataSharedFileNameRedundancy = System.IO.Path.Combine(PelteriaDataFolderUser, "datashared.xml");
            DataFileName = System.IO.Path.Combine(PelteriaDataFolderUser, "data.xml");


            LibPath = System.IO.Path.Combine(PelteriaExecutableFolderPath, "lib");

            // These tool paths always end in ".exe" under lib, whatever the OS.
            AbiwordExecutable = System.IO.Path.Combine(LibPath, "abiword", "bin", "AbiWord.exe");
            DocToTextExecutable = System.IO.Path.Combine(LibPath, "dt.exe");
            PdfToTextExecutable = System.IO.Path.Combine(LibPath, "pdftotext.exe");

            SearchEnginesConfigurationAppDataFile = System.IO.Path.Combine(PelteriaDataFolderUser, "engines.xml");
            SearchEnginesConfigurationInstallationFile = System.IO.Path.Combine(PelteriaExecutableFolderPath, "engines.xml");
            // Points at the same engines.xml as the installation file.
            SearchEnginesConfigurationDevProjectFile = SearchEnginesConfigurationInstallationFile;


            LocalFTSDatabaseFolder = System.IO.Path.Combine(PelteriaDataFolderUser, "index");
            DefaultLocalFTSDatabase = System.IO.Path.Combine(LocalFTSDatabaseFolder, "sqlindex.db");

            DefaultLocalAnalysisDatabase  = System.IO.Path.Combine(PelteriaDataFolderUser, "pelteriadb.db");

            // DoNotVerify returns the Documents path even when that folder does not exist yet.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            DefaultResultsBackUpFolder = System.IO.Path.Combine(root, "Pelteria"); //i.e.: /Documents/Pelteria/

        }

        /// <summary>
        /// macOS and Linux resolve to the same "Pelteria/Config" folder under the user profile.
        /// </summary>
        private static string DetectWritableUserDataFolder()
        {
            if (Util.OS.IsMacOS())
            {
                //In Darwin(macOS), ~/.config is reserved for system applications, cannot be used to store app data.
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pelteria", "Config");//i.e. /Users/{user}/Pelteria/Config/
            }
            if (Util.OS.IsLinux())
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pelteria", "Config");//i.e. /home/{user}/Pelteria/Config/
            }
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelteria");//i.e. {User}\AppData\Local\Pelteria
        }


        private static string DetectWritableSharedFolder()
        {
            if (Util.OS.IsMacOS())
            {
                return "/Users/Shared/Pelteria";//i.e. /Users/Shared/Pelteria
            }
            if (Util.OS.IsLinux())
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Pelteria", "Config");//i.e. /home/{user}/.local/share/Pelteria/Config/
            }
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelteria");//i.e. {C}:\ProgramData\Pelteria
        }

        /// <summary>
        /// Each folder has its own try, so one failure does not stop the rest. Only a failure on
        /// the shared folder is logged.
        /// </summary>
        internal void CheckAndCreateFolders()
        {
            //Try create and configure PelteriaDataFolderUser
            try
            {
                if (!System.IO.Directory.Exists(PelteriaDataFolderUser))
                {
                    System.IO.Directory.CreateDirectory(PelteriaDataFolderUser);
                }
            }
            catch (Exception) { }

            //Try create and configure PelteriaDataFolderShared
            try
            {
                if (!System.IO.Directory.Exists(PelteriaDataFolderShared))
                {
                    System.IO.Directory.CreateDirectory(PelteriaDataFolderShared);
                    // Permissions are granted only when the shared folder is created here, not
                    // when it already existed.
                    GrantPermission(PelteriaDataFolderShared);
                }
            }
            catch (Exception _e) { Logger.Log(_e, "Creating PelteriaDataFolderShared"); }

            //Try create and configure LocalFTSDatabaseFolder
            try
            {
                if (!System.IO.Directory.Exists(LocalFTSDatabaseFolder))
                {
                    System.IO.Directory.CreateDirectory(LocalFTSDatabaseFolder);
                }
            }
            catch (Exception) { }

            //Try create and configure DefaultResultsBackUpFolder
            try
            {
                if (!System.IO.Directory.Exists(DefaultResultsBackUpFolder))
                {
                    System.IO.Directory.CreateDirectory(DefaultResultsBackUpFolder);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gives every user read, write and execute on the folder.
        /// </summary>
        internal static void GrantPermission(string path)
        {
            if (Util.OS.IsWindows())
            {
                var dirInfo = new DirectoryInfo(path);
                var security = dirInfo.GetAccessControl();
                // Grants the Everyone SID full control, inherited by subfolders and files.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                dirInfo.SetAccessControl(security);
            }
            else
            {
                // Sets mode 777, giving owner, group and others read, write and execute.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute);
            }
        }


        public static string TempDir
        {
            get
            {
                return System.IO.Path.GetTempPath();
            }
        }


        #region File stuff

        /// <summary>
        /// Built during type initialization, before any static member of Paths is used.
        /// </summary>
        public static Paths Def = new Paths();

        public static void CleanOldTempFiles()
        {
            try
            {
                // Log rotation runs first, inside the same outer try.
                Logger.CleanLogFiles();

                var tempD = new System.IO.DirectoryInfo(TempDir);
                foreach (var file in tempD.GetFiles("dtpl_*"))
                {
                    // A "dtpl_*" file is deleted once its creation time is more than seven days
                    // old.
                    if (file.CreationTime.AddDays(7) < DateTime.Now)
                    {
                        try
                        {
                            // The inner try lets one locked file fail without stopping the loop.
                            file.Delete();
                        }
                        catch (Exception) { }
                    }
                }

                // These three analysis files are deleted on every call if they exist.
                DeleteFileSafe(System.IO.Path.Combine(Def.PelteriaDataFolderUser, "analysis.xml"));
                DeleteFileSafe(System.IO.Path.Combine(Def.PelteriaDataFolderUser, "analysis.bkp.xml"));
                DeleteFileSafe(System.IO.Path.Combine(Def.PelteriaDataFolderUser, "analysis.discarded.xml"));
            }
            catch (Exception)
            { }
        }


        public static void RenameOverwriteFile(string oldName, string newName)
        {
            try
            {
                // A missing source file is a no-op, and any exception is swallowed.
                if (!File.Exists(oldName)) return;
                // The target is replaced by the move itself, so it is kept when the move fails.
                if (File.Exists(newName)) File.SetAttributes(newName, FileAttributes.Normal);
                File.Move(oldName, newName, true);
            }
            catch (Exception)
            { }
        }

        public static void CopyOverwriteFile(string oldName, string newName)
        {
            try
            {
                if (!File.Exists(oldName)) return;
                // Overwrites the target. A missing source does nothing.
                File.Copy(oldName, newName, true);
            }
            catch (Exception)
            { }
        }

        public static void DeleteFileSafe(string filename)
        {
            try
            {
                if (File.Exists(filename))
                {
                    // Clearing attributes first lets read-only files be deleted.
                    File.SetAttributes(filename, FileAttributes.Normal);
                    File.Delete(filename);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Verify if the app was terminated abruptly (e.g. power outage)
        /// </summary>
        /// <returns></returns>
        internal bool CheckTerminatedAbruptly()
        {
            // Only this method creates the marker. If it already exists here, the method treats it
            // as left by a run that did not end normally.
            var tempFile = System.IO.Path.Combine(Def.PelteriaDataFolderUser, "pelteria-running.tmp");
            if (File.Exists(tempFile))
            {
                //backup thread log files
                var logthf = System.IO.Path.Combine(Def.PelteriaDataFolderUser, "log-th-status.txt");
                // The suffix is stamped to the minute, so two detections in the same minute
                // overwrite the same backup.
                var logthfBkp = System.IO.Path.Combine(Def.PelteriaDataFolderUser, "log-th-status-abruptly" + DateTime.Now.ToString("yyyyMMddHHmm") + ".txt");

                var loghfh = System.IO.Path.Combine(Def.PelteriaDataFolderUser, "log-host-th-status.txt");
                var loghfhBkp = System.IO.Path.Combine(Def.PelteriaDataFolderUser, "log-host-th-status-abruptly" + DateTime.Now.ToString("yyyyMMddHHmm") + ".txt");

                Paths.CopyOverwriteFile(logthf, logthfBkp);
                Paths.CopyOverwriteFile(loghfh, loghfhBkp);

                // Returns true without rewriting the marker, so the marker file stays in place.
                return true;
            }
            File.WriteAllText(tempFile, DateTime.Now.ToString());
            return false;
        }
        #endregion


    }
}
