/*
 * Tests the two-stage update run by AutomaticUpdates.ProcessCommandLine and the hand-off that
 * starts it, using small shell scripts that record their arguments in place of real programs.
 * Stage 1 takes the program folder, the updates folder and the new and old versions. It copies the
 * new version's files over the program, backs up the files it replaced under the old version's
 * folder, writes a log and restarts the program with stage 2 arguments. Stage 2 reports
 * completion. Both test classes in the Updates collection run one after another because they set
 * static Updates settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorreRel.Updates.Automatic;
using Xunit;

namespace TorreRel.Tests.UpdateLists
{
    using Updates = TorreRel.Updates.Advanced.Updates;

    [Collection("Updates")]
    public class AutomaticUpdateTests : IDisposable
    {
        /// <summary>
        /// Each instance works in its own temporary folder, which Dispose deletes.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "automatic-" + Guid.NewGuid().ToString("N"));
        private readonly string program = Path.GetFileName(Application.ExecutablePath);
        /// <summary>
        /// This is the test runner's own path, taken from the first command-line argument the way a
        /// program would see it.
        /// </summary>
        private readonly string self = Environment.GetCommandLineArgs()[0];

        public AutomaticUpdateTests()
        {
            Directory.CreateDirectory(root);
            Updates.CurrentApplicationVersion = new Version(1, 0);
            Updates.FileLocations = new List<string>();
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Write(string path, string text)
        {
            string file = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// A program that writes the arguments it is started with to args.txt beside it.
        /// </summary>
        private string Program(string folder)
        {
            return Recorder(Path.Combine(root, folder, program));
        }

        internal static string Recorder(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The script writes all its arguments into args.txt in its own folder, and WaitForFile
            // then reads that file.
            File.WriteAllText(file, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
            return file;
        }

        internal static string WaitForFile(string file)
        {
            // Waits up to 30 seconds for the file to appear, then 200 ms more so the script has
            // finished writing it.
            for(int i = 0; i < 300 && !File.Exists(file); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(file).Trim();
        }

        [Fact]
        public void CommandLineStagesUpdateTheProgram()
        {
            // A unique mutex name keeps separate test runs from seeing each other's instances.
            string mutex = "TorreRel tests " + Guid.NewGuid();
            List<string> events = new List<string>();
            AutomaticUpdates updates = null;
            Func<string, AutomaticUpdates> create = name => {
                updates = new AutomaticUpdates(mutex + name);
                updates.NoUpdateRequired += (o, e) => events.Add("none");
                updates.MultipleInstancesDetected += (o, e) => events.Add("multiple");
                updates.UpdateCompleted += (o, n) => events.Add("completed " + o + " " + n);
                return updates;
            };

            create(" single").ProcessCommandLine(self);
            Assert.False(updates.MultipleInstances);
            // Holding a mutex with the same name makes the next AutomaticUpdates see another
            // instance.
            using(Mutex held = new Mutex(true, mutex + " held"))
                create(" held").ProcessCommandLine(self);
            Assert.True(updates.MultipleInstances);
            Assert.Equal(new[] { "none", "multiple" }, events);

            string app = Path.Combine(root, "app"), folder = Path.Combine(root, "updates");
            Write("app/lib.dll", "old lib");
            Write("app/plugins/a.dll", "old a");
            Write("app/keep.txt", "kept");
            Program("app");
            Write("updates/2.0/lib.dll", "new lib");
            Write("updates/2.0/plugins/a.dll", "new a");
            Write("updates/2.0/plugins/b.dll", "new b");

            AutomaticUpdates stage1 = create(" stage 1");
            // The stage 1 arguments are update=[1];program folder;updates folder;new version;old
            // version.
            stage1.ProcessCommandLine(self + " update=[1];" + app + ";" + folder + ";2.0;1.0");
            Assert.True(stage1.PerformingUpdate);
            // The program in the app folder is started with the stage 2 arguments, old version
            // first and then new.
            Assert.Equal("update=[2];1.0;2.0", WaitForFile(Path.Combine(app, "args.txt")));
            stage1.Mutex.Dispose();
            Assert.Equal("new lib", File.ReadAllText(Path.Combine(app, "lib.dll")));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "plugins", "a.dll")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(app, "plugins", "b.dll")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "keep.txt")));
            Assert.Equal("old lib", File.ReadAllText(Path.Combine(folder, "1.0", "lib.dll")));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(folder, "1.0", "plugins", "a.dll")));
            // b.dll is new in 2.0, so there is nothing to back up for it; the log names it
            // instead.
            Assert.False(File.Exists(Path.Combine(folder, "1.0", "plugins", "b.dll")));
            string log = File.ReadAllText(Path.Combine(folder, "2.0", "Update Log.txt"));
            Assert.Contains("v1.0 to v2.0", log);
            Assert.Contains("\t- b.dll", log);
            Assert.Contains("Backed Up File: " + Path.Combine(app, "plugins", "a.dll"), log);
            // The log is written to the version's update folder and is not copied into the program
            // folder.
            Assert.False(File.Exists(Path.Combine(app, "Update Log.txt")));

            // Stage 2 accepts a quoted program path and raises UpdateCompleted with the old and
            // new versions.
            create(" stage 2").ProcessCommandLine("\"" + self + "\" update=[2];1.0;2.0");
            Assert.Equal("completed 1.0 2.0", events.Last());
        }

        [Fact]
        public void StartUpdateStartsTheNewProgram()
        {
            // A program at 3.2.1 starts the update; the old version passed on is the program's.
            string list = Write("updates.xml", UpdateListTests.List(UpdateListTests.UpdateElement("2.0", "")));
            Recorder(Path.Combine(root, "updates", "2.0", "TestProgram.exe"));
            Assert.Equal(0, TorreRel.Tests.Net.CrashReportTests.Run("TestProgram.exe", "update " + list + " " + Path.Combine(root, "updates")));
            string programFolder = Path.GetDirectoryName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestProgram.exe"));
            // The running program's version 3.2.1 is passed on as 3.2.1.0.
            Assert.Equal("update=[1];" + programFolder + ";" + Path.Combine(root, "updates") + ";2.0;3.2.1.0", WaitForFile(Path.Combine(root, "updates", "2.0", "args.txt")));
        }
    }
}
