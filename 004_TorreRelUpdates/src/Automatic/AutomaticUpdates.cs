/*
 * Runs a self-updating application in one of three modes, chosen by the command line passed to
 * ProcessCommandLine. StartUpdate launches the new version's executable from the updates folder
 * with an "update=[1]" command. That process waits for the old instance to release the named
 * mutex. It then backs up the current files into a folder named for the old version and copies the
 * new files into the application folder, writing "Update Log.txt" as it goes. Finally it
 * relaunches the application with "update=[2]". That last instance waits for the mutex to come
 * free and raises UpdateCompleted. A plain launch with no arguments only claims the mutex to
 * detect a second running instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TorreRel.IO.FileHandling;
using TorreRel.Updates.Advanced;
using System.Threading;
using System.Diagnostics;
using TorreRel.IO;


namespace TorreRel.Updates.Automatic
{
    public class AutomaticUpdates
    {
        public AutomaticUpdates(string mutex)
        {
            ApplicationMutex = mutex;
            // GetCallingAssembly is the assembly of the code that constructs this object, so the
            // title logged during an update is that caller's title.
            ApplicationName = AssemblyInformation.GetAssemblyTitle(System.Reflection.Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// How often the files are tried while they stay locked, and the milliseconds between tries.
        /// </summary>
        private const int FileAttempts = 20, FileRetryDelay = 500;

        public string ApplicationMutex { get; set; }
        public string ApplicationName { get; set; }
        public Mutex Mutex { get; private set; }

        public event UpdatedEventHandler UpdateCompleted;
        public static event EventHandler ExitApplication;
        public event EventHandler MultipleInstancesDetected;
        public event EventHandler NoUpdateRequired;

        /// <summary>
        /// Set to true only in "update=[1]" mode; nothing in this code sets it back.
        /// </summary>
        public bool PerformingUpdate { get; private set; }
        public bool MultipleInstances { get; private set; }

        public static void StartUpdate(Update update, DirectoryInfo updatesDirectory)
        {
            ProcessStartInfo startOptions = new ProcessStartInfo(
                Path.Combine(
                    Path.Combine(updatesDirectory.FullName, update.ApplicationVersion.ToString()), Path.GetFileName(Application.ExecutablePath))
                , 
                "update=[1];" + Application.StartupPath + ";" + updatesDirectory.FullName + ";" + update.ApplicationVersion.ToString() + ";" + AssemblyInformation.GetAssemblyVersion(System.Reflection.Assembly.GetEntryAssembly()).ToString());

            // The "runas" verb asks Windows to start the updater elevated, needed when the
            // application folder cannot be written by the current user.
            if (!TorreRel.Security.UAC.CanWrite(Application.StartupPath))
                startOptions.Verb = "runas";


            Process.Start(startOptions);
        }

        public void ProcessCommandLine(string commandLine)
        {
            string cmdLine = commandLine;
            // The path is only stripped when the first argument names an existing file, so a
            // command line without the executable path is parsed as it stands.
            if (File.Exists(Environment.GetCommandLineArgs()[0]))
            {
                // The command line starts with the executable path, which may be quoted; the
                // extra 2 skips those two quotes.
                cmdLine = cmdLine.Remove(0, Environment.GetCommandLineArgs()[0].Length + (cmdLine.StartsWith("\"") ? 2 : 0));  //removes the executable path.

                cmdLine = cmdLine.Trim();
            }
            if (cmdLine.Length == 0) //No extra commandline arguments.
            {
                bool created;
                // Owning the named mutex marks the running instance, which keeps it in Mutex while
                // it runs; when it already exists another instance is running.
                Mutex mutex = new Mutex(true, ApplicationMutex, out created);
                if (!created)
                {
                    mutex.Dispose();
                    MultipleInstances = true;
                    if (MultipleInstancesDetected != null)
                        MultipleInstancesDetected(this, new EventArgs());
                    return;
                }
                // Kept in the Mutex property, so the mutex stays owned for this instance's
                // lifetime.
                Mutex = mutex;
                MultipleInstances = false;
                if (NoUpdateRequired != null)
                    NoUpdateRequired(this, new EventArgs());
            }
            else if (cmdLine.StartsWith("update=[1];")) //Update command
            {
                // Polls every 100 ms until this process creates the named mutex, meaning no other
                // process still holds it, i.e. the old instance has exited. The using block then
                // disposes that copy, and the next line claims the mutex again for the duration of
                // the update.
                while (true)
                {
                    bool createdNew;
                    using (Mutex mutexExit = new Mutex(true, ApplicationMutex, out createdNew))
                    {
                        if (createdNew)
                            break;
                        else
                            Thread.Sleep(100);
                    }
                }
                Mutex = new Mutex(true, ApplicationMutex);
                PerformingUpdate = true;
                string currentAppFolder = cmdLine.Split(';')[1];
                string updatesFolder = cmdLine.Split(';')[2];
                string newVersion = cmdLine.Split(';')[3];
                string oldVersion = cmdLine.Split(';')[4];

                if (!Directory.Exists(Path.Combine(updatesFolder, newVersion)))
                    Directory.CreateDirectory(Path.Combine(updatesFolder, newVersion));

                #region Logging
                using TextWriter log = new StreamWriter(Path.Combine(Path.Combine(updatesFolder, newVersion), "Update Log.txt"));
                // The log is written inside the new version's folder, which is also where the
                // update files come from. That is why the log file is removed from updateFiles
                // below.
                log.WriteLine("Updating " + ApplicationName + " v" + oldVersion + " to v" + newVersion);
                log.WriteLine();
                log.WriteLine("Command Line: " + Environment.CommandLine);
                log.WriteLine();
                log.WriteLine("Application Folder: " + currentAppFolder);
                log.Flush();
                log.WriteLine("Updates Folder: " + updatesFolder);
                log.Flush();
                log.WriteLine("Old Application Version: " + oldVersion);
                log.Flush();
                
                #endregion

                List<FileInfo> updateFiles = FileManagement.GetFiles(new DirectoryInfo(Path.Combine(updatesFolder, newVersion)), true);

                #region Logging
                log.WriteLine("Updating Files:");
                log.Flush();
                #endregion

                // If no file of that name is found, Find returns null and Remove does nothing.
                updateFiles.Remove(updateFiles.Find(delegate(FileInfo file) { return file.Name == "Update Log.txt"; }));

                #region Logging
                for (int i = 0; i < updateFiles.Count; i++)
                {
                    log.WriteLine("\t- " + updateFiles[i].Name);
                    log.Flush();
                }
                #endregion

                //Attempts to use the new Windows Vista API.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    #region Logging
                    // Major version 6 or later takes this branch. The moves and copies are only
                    // queued on op here, and they all run together in PerformOperations after the
                    // loop.
                    log.WriteLine("Using Windows IFileOperation API");

                    
                    #endregion
                    using (FileOperation op = new FileOperation(new UpdateProgressSink(log)))
                    {
                        op.ConfirmOperations = false;
                        // Directories are created on disk at once rather than queued, so they
                        // exist before the queued operations run.
                        CreateDirectoryRecursive(Path.Combine(updatesFolder, oldVersion), op);

                        foreach(FileInfo file in updateFiles)
                        {
                            try
                            {
                                // For updatesFolder C:\U, newVersion 1.2 and file
                                // C:\U\1.2\bin\a.dll, subdir becomes "\bin" and fileSubdir
                                // "\bin\a.dll". The checks below strip the leading separator to
                                // give "bin" and "bin\a.dll".
                                string subdir = Path.GetDirectoryName(file.FullName).Remove(0, Path.Combine(updatesFolder, newVersion).Length); //Get subdirs (if any).
                                string fileSubdir = file.FullName.Remove(0, Path.Combine(updatesFolder, newVersion).Length);
                                if (subdir.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                    subdir = subdir.Remove(0, 1);

                                if (fileSubdir.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                    fileSubdir = fileSubdir.Remove(0, 1);
                                CreateDirectoryRecursive(Path.Combine(Path.Combine(updatesFolder, oldVersion), subdir), op); //Create the old directory so that we can copy the old file to the old directory
                                // The current file is moved into the backup only when it exists
                                // and no backup of it is there yet, so an existing backup is never
                                // replaced. Only the MoveItem call depends on this condition; the
                                // directory creation and CopyItem that follow run for every file.
                                if (File.Exists(Path.Combine(currentAppFolder, fileSubdir)) && !File.Exists(Path.Combine(Path.Combine(Path.Combine(updatesFolder, oldVersion), subdir), file.Name)))
                                    op.MoveItem(
                                        Path.Combine(currentAppFolder, fileSubdir), //old file
                                        Path.Combine(Path.Combine(updatesFolder, oldVersion), subdir), //new location
                                        file.Name //name straggler
                                    );
                                    CreateDirectoryRecursive(Path.Combine(currentAppFolder, subdir), op); //Create the sub directory
                                    op.CopyItem(
                                        file.FullName, //new file
                                        Path.Combine(currentAppFolder, subdir), //new location
                                        file.Name
                                    );
                                
                            }
                            catch (Exception e)
                            {
                                // A failure while queuing one file is logged and the loop carries
                                // on with the remaining files.
                                log.WriteLine("Failed to prepare for " + file.Name + ": " + e.Message);
                            }
                        }
                        // Files may still be briefly locked, so failed operations are tried again a
                        // few times, a moment apart.
                        for (int attempt = 1; !op.PerformOperations(); attempt++)
                        {
                            // With 20 attempts and 500 ms between them, PerformOperations is
                            // called at most 20 times, with 19 pauses (9.5 seconds), before giving
                            // up.
                            if (attempt == FileAttempts)
                            {
                                log.WriteLine("The file operations failed " + attempt + " times");
                                break;
                            }
                            Thread.Sleep(FileRetryDelay);
                        }
                    }
                }
                else //use old .Net API
                {
                    #region Logging
                    log.WriteLine("Using System IO API");
                    #endregion
                    // Copies from the application folder into the old version's backup folder,
                    // passing the update file list. The returned files are logged as backed up.
                    List<FileInfo> backedUp = FileManagement.CopyWithLog(new DirectoryInfo(currentAppFolder), new DirectoryInfo(Path.Combine(updatesFolder, oldVersion)), true, updateFiles.ToArray());
                    #region Logging
                    foreach (FileInfo file in backedUp)
                    {
                        log.WriteLine("Backed Up File: " + file.Name);
                        log.Flush();
                    }
                    log.WriteLine("Begining Update");
                    #endregion
                    List<FileInfo> updated = new List<FileInfo>();
                    // Copying repeats, a moment apart and a few times at most, until every update file
                    // has been copied, because files may still be briefly locked.
                    for (int attempt = 0; updated.Count < updateFiles.Count && attempt < FileAttempts; attempt++)
                    {
                        if (attempt > 0)
                            Thread.Sleep(FileRetryDelay);
                        updated = FileManagement.CopyWithLog(new DirectoryInfo(Path.Combine(updatesFolder, newVersion)), new DirectoryInfo(currentAppFolder), true, updateFiles.ToArray());
                    }
                    // After all attempts, any shortfall is logged and the relaunch still goes
                    // ahead.
                    if (updated.Count < updateFiles.Count)
                        log.WriteLine("Only " + updated.Count + " of " + updateFiles.Count + " files could be updated");
                    #region Logging
                    foreach (FileInfo file in updated)
                    {
                        log.WriteLine("Updated File: " + file.Name);
                        log.Flush();
                    }
                    #endregion
                }

                #region Logging
                log.Close();
                #endregion

                Process.Start(Path.Combine(currentAppFolder, Path.GetFileName(Application.ExecutablePath)), "update=[2];" + oldVersion + ";" + newVersion);
            }
            else if (cmdLine.StartsWith("update=[2]")) //Rollout update command.
            {
                string[] updateData = cmdLine.Split(';');

                // With nothing after "update=[2]", both versions stay null and UpdateCompleted
                // receives nulls.
                Version oldVersion = updateData.Length > 1 ? new Version(updateData[1]) : null;
                Version newVersion = updateData.Length > 1 ? new Version(updateData[2]) : null;

                // Waits until the updater process, which holds the mutex since claiming it, has
                // exited. It then raises UpdateCompleted, and returning from inside the using
                // block disposes this copy of the mutex.
                while (true)
                {
                    bool createdNew;
                    using (Mutex mutexExit = new Mutex(true, ApplicationMutex, out createdNew))
                    {
                        if (createdNew)
                        {
                            if (UpdateCompleted != null)
                                UpdateCompleted(oldVersion, newVersion);
                            return;
                        }
                        Thread.Sleep(100);
                    }
                }
            }
        }

        #region Helper methods
        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders, so a single call
        /// covers nested paths.
        /// </summary>
        private void CreateDirectoryRecursive(string directory, FileOperation fileOp, string subdir = "")
        {
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }
        #endregion
    }
}
