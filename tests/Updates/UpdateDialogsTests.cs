/*
 * Drives UpdateDialogs through real Windows Forms windows against a local FileServer that serves
 * an update list for version 2.0. Start writes the list, builds the dialogs with a caption
 * translator and event recorders, and triggers an update check. Tests then find windows by
 * translated caption, read or click their controls on the UI thread through Invoke, and compare
 * the recorded events. The static Updates settings are reset for each test, and Dispose turns the
 * dialogs off and stops the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorreRel.Updates.Automatic;
using Xunit;

namespace TorreRel.Tests.UpdateLists
{
    using Updates = TorreRel.Updates.Advanced.Updates;

    [Collection("Updates")]
    public class UpdateDialogsTests : IDisposable
    {
        private readonly FileServer server = new FileServer();
        private readonly string temp = Path.Combine(Path.GetTempPath(), "dialogs-" + Guid.NewGuid().ToString("N"));
        private readonly string program = Path.GetFileName(Application.ExecutablePath);
        private readonly List<string> events = new List<string>();
        private UpdateDialogs dialogs;

        public UpdateDialogsTests()
        {
            Updates.CurrentApplicationVersion = new Version(1, 0);
            Updates.FileLocations = new List<string>();
            Updates.CacheExpiryPeriod = TimeSpan.Zero;
            Updates.UpdateServers = new List<string> { server.Url + "updates.xml" };
            Directory.CreateDirectory(Path.Combine(server.Folder, "files"));
        }

        public void Dispose()
        {
            // dialogs is only set by Start, so every test must call Start before Dispose runs.
            dialogs.Enabled = false;
            server.Dispose();
            if(Directory.Exists(temp))
                Directory.Delete(temp, true);
        }

        private void Start(string downloads, bool withServer = true, bool enabled = true)
        {
            // The Server element says where downloads come from; leaving it out makes Download end
            // in 'nomirror'.
            File.WriteAllText(Path.Combine(server.Folder, "updates.xml"), UpdateListTests.List(UpdateListTests.UpdateElement("2.0",
                (withServer ? "<Server name=\"local\" address=\"" + server.Url + "\" downloadpath=\"files\"/>" : "") + downloads)));
            dialogs = new UpdateDialogs("Product " + Guid.NewGuid().ToString("N"), "Author", "author.example", "help@author.example", new Version(1, 0)) { UpdatesTempFolder = temp };
            dialogs.Enabled = enabled;
            // Captions come out as 'Caption ' plus the key, which is how WaitForDialog finds each
            // window.
            dialogs.CaptionTranslator = key => "Caption " + key;
            dialogs.Available += u => events.Add("available " + u.ApplicationVersion);
            dialogs.Downloading += u => events.Add("downloading");
            dialogs.Downloaded += u => events.Add("downloaded");
            dialogs.DownloadFailed += (u, e) => events.Add("failed " + e.GetType().Name);
            dialogs.NoMirrorFound += (o, e) => events.Add("nomirror");
            dialogs.ExitApplication += (o, e) => events.Add("exit");
            dialogs.CheckForUpdatesAutomaticallyEnabled += (o, e) => events.Add("automatic on");
            dialogs.CheckForUpdatesAutomaticallyDisabled += (o, e) => events.Add("automatic off");
            UpdateListTests.OffTestContext(() => Updates.GetUpdates(false));
        }

        private static Form WaitForDialog(string caption)
        {
            for(int i = 0; i < 300; i++) {
                try {
                    // OpenForms is copied with ToList because windows open and close on other
                    // threads. Text is read through Invoke on the form's own thread.
                    Form form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => (string)f.Invoke((Func<string>)(() => f.Text)) == caption);
                    if(form != null)
                        return form;
                } catch(InvalidOperationException) { }
                Thread.Sleep(100);
            }
            // After about 30 seconds without a match, the test fails.
            throw new TimeoutException("No dialog " + caption);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // The walk is depth first, yielding each control before its children.
            foreach(Control child in parent.Controls) {
                yield return child;
                foreach(Control grandchild in All(child))
                    yield return grandchild;
            }
        }

        private static string Texts(Form form)
        {
            return (string)form.Invoke((Func<string>)(() => string.Join("\n", All(form).Select(c => c.Text))));
        }

        /// <summary>
        /// Asserts that every control that shows lies inside the window's client area.
        /// </summary>
        private static void AssertInside(Form form)
        {
            form.Invoke((MethodInvoker)(() => {
                Rectangle client = form.RectangleToScreen(form.ClientRectangle);
                // Bounds are relative to the parent, so both rectangles are converted to screen
                // coordinates before they are compared.
                foreach(Control control in All(form).Where(c => c.Visible))
                    Assert.True(client.Contains(control.Parent.RectangleToScreen(control.Bounds)), control.GetType().Name + " \"" + control.Text + "\" at " + control.Parent.RectangleToScreen(control.Bounds) + " outside " + client);
            }));
        }

        private static void AssertAllClosed()
        {
            for(int i = 0; i < 50 && Application.OpenForms.Count > 0; i++)
                Thread.Sleep(100);
            Assert.Empty(Application.OpenForms);
        }

        private static void Click(Form form, string text)
        {
            form.Invoke((MethodInvoker)(() => {
                Control control = All(form).First(c => c.Text == text);
                // Check boxes are toggled by setting Checked, and any other control is treated as
                // a Button. First throws if no control shows the given text.
                if(control is CheckBox)
                    ((CheckBox)control).Checked = !((CheckBox)control).Checked;
                else
                    ((Button)control).PerformClick();
            }));
        }

        private void WaitForEvent(string name)
        {
            for(int i = 0; i < 300 && !events.Contains(name); i++)
                Thread.Sleep(100);
            Assert.Contains(name, events);
        }

        private string PlaceProgram(string version)
        {
            string file = AutomaticUpdateTests.Recorder(Path.Combine(temp, version, program));
            // The server's files folder holds no copy of this program. The entry's hash matches
            // the script already placed in temp, and the update flow later starts that script as
            // the new program.
            return UpdateListTests.DownloadElement(program, Convert.ToBase64String(System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(file))), "/");
        }

        [Fact]
        public void AnUpdateIsOfferedDownloadedAndStarted()
        {
            File.WriteAllText(Path.Combine(server.Folder, "files", "lib.dll"), "new library");
            // lib.dll is on the server with a matching hash, and it is expected to be downloaded
            // into temp/2.0.
            Start(PlaceProgram("2.0") + UpdateListTests.DownloadElement("lib.dll", UpdateListTests.Md5("new library"), "/"));
            Form dialog = WaitForDialog("Caption available");
            string texts = Texts(dialog);
            Assert.Contains("App 2.0", texts);
            Assert.Contains("An update is available for your version of " + dialogs.ProductName, texts);
            Assert.Contains("Latest Version: 2.0", texts);
            Assert.Contains("Show Changelog", texts);
            Assert.Contains("Changes in 2.0", texts);
            Assert.Contains("Check for Updates Automatically", texts);
            Assert.Equal(new[] { "available 2.0" }, events);

            // Toggling the box raises 'automatic on' right away. Download then runs through
            // downloading, downloaded and exit.
            Click(dialog, "Check for Updates Automatically");
            Click(dialog, "Download");
            WaitForEvent("exit");
            Assert.Equal(new[] { "available 2.0", "automatic on", "downloading", "downloaded", "exit" }, events);
            Assert.Equal("new library", File.ReadAllText(Path.Combine(temp, "2.0", "lib.dll")));
            string args = AutomaticUpdateTests.WaitForFile(Path.Combine(temp, "2.0", "args.txt"));
            // The new program receives the stage 1 arguments: program folder, updates temp folder,
            // new version and old version.
            Assert.Equal("update=[1];" + AppDomain.CurrentDomain.BaseDirectory + ";" + temp + ";2.0;1.0", args);
            AssertAllClosed();
        }

        [Fact]
        public void CancelEndsTheUpdate()
        {
            Start(PlaceProgram("2.0"));
            Form dialog = WaitForDialog("Caption available");
            Click(dialog, "Cancel");
            // A second is allowed for any late events; Cancel must raise none and start nothing.
            Thread.Sleep(1000);
            Assert.Equal(new[] { "available 2.0" }, events);
            Assert.False(File.Exists(Path.Combine(temp, "2.0", "args.txt")));
        }

        [Fact]
        public void NoMirrorIsReported()
        {
            // Without a Server element, no mirror can be found.
            Start(PlaceProgram("2.0"), false);
            Click(WaitForDialog("Caption available"), "Download");
            Form failed = WaitForDialog("Caption nomirror");
            string texts = Texts(failed);
            Assert.Contains("could not find a mirror", texts);
            Assert.Contains("please contact us at help@author.example or through our website at Author", texts);
            // 'automatic off' appears even though the box was never touched; it is recorded after
            // Download is pressed with the box left unchecked.
            Assert.Equal(new[] { "available 2.0", "automatic off", "nomirror" }, events);
            AssertInside(failed);
            Click(failed, "OK");
            AssertAllClosed();

            // A later check asks again instead of taking the earlier answer. The closed window
            // leaves OpenForms before its dialog's Show returns, and a check in that gap finds it
            // still showing.
            object window = typeof(UpdateDialogs).GetField("dialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialogs);
            // Polls the private Showing flag for up to five seconds.
            for(int i = 0; i < 50 && (bool)window.GetType().GetProperty("Showing").GetValue(window); i++)
                Thread.Sleep(100);
            events.Clear();
            UpdateListTests.OffTestContext(() => Updates.GetUpdates(false));
            Form again = WaitForDialog("Caption available");
            Thread.Sleep(1000);
            Assert.Equal(new[] { "available 2.0" }, events);
            Click(again, "Cancel");
            AssertAllClosed();
        }

        [Fact]
        public void AFailedDownloadShowsItsError()
        {
            // The server's file does not match the MD5 of 'original' given in the list, so the
            // download fails with an ApplicationException.
            File.WriteAllText(Path.Combine(server.Folder, "files", "lib.dll"), "tampered");
            Start(UpdateListTests.DownloadElement("lib.dll", UpdateListTests.Md5("original"), "/"));
            Click(WaitForDialog("Caption available"), "Download");
            Form failed = WaitForDialog("Caption downloadfailed");
            string texts = Texts(failed);
            Assert.Contains("Show Error Details", texts);
            Assert.Contains("invalid MD5 Sum", texts);
            AssertInside(failed);
            Assert.Equal(new[] { "available 2.0", "automatic off", "downloading", "failed ApplicationException" }, events);
            Click(failed, "OK");
        }

        [Fact]
        public void DisabledDialogsIgnoreUpdates()
        {
            ManualResetEvent listed = new ManualResetEvent(false);
            EventHandler<TorreRel.Updates.Advanced.UpdateEventArgs> available = (o, e) => listed.Set();
            Updates.UpdateListAvailable += available;
            Start(PlaceProgram("2.0"), true, false);
            // The static UpdateListAvailable event shows that the check has finished; disabled
            // dialogs must then raise nothing and open no window.
            Assert.True(listed.WaitOne(30000));
            Updates.UpdateListAvailable -= available;
            Thread.Sleep(1000);
            Assert.Empty(events);
            Assert.Empty(Application.OpenForms);
        }
    }
}
