/*
 * Shows a window with the running assembly's version and, when given an update list URL, checks
 * that list for newer versions once the window appears. AutomaticUpdates reads the command line
 * first: while it is performing an update, Main returns before any window is made. The
 * UpdateCompleted handler's status text appears under the version only if the handler runs before
 * the label is built.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TorreRel.Updates.Advanced;
using TorreRel.Updates.Automatic;

namespace UpdateExample
{
    /// <summary>
    /// Usage: UpdateExample.exe [update list URL]
    /// A window showing its version. Given an update list it offers a newer version; started by the
    /// updater with "update=[1];..." or "update=[2];..." it takes its part in the update.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string status = "";
            AutomaticUpdates automatic = new AutomaticUpdates("TorreRel UpdateExample");
            automatic.UpdateCompleted += (oldVersion, newVersion) =>
            {
                status = "Updated from " + oldVersion + " to " + newVersion;
                Console.WriteLine(status);
            };
            automatic.ProcessCommandLine(Environment.CommandLine);
            if (automatic.PerformingUpdate)
                return;

            Form form = new Form { Text = "UpdateExample " + version, Size = new Size(360, 140) };
            Label label = new Label { Text = "Version " + version + "\n" + status, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 12) };
            form.Controls.Add(label);
            // An argument that starts with update= is the updater's own command line, which
            // ProcessCommandLine has already handled, so it is not taken as a list URL.
            if (args.Length == 1 && !args[0].StartsWith("update="))
            {
                Updates.CurrentApplicationVersion = version;
                Updates.UpdateServers.Add(args[0]);
                UpdateDialogs dialogs = new UpdateDialogs("UpdateExample", "TorreRel", "example.org", "updates@example.org", version)
                {
                    UpdatesTempFolder = Path.Combine(Path.GetTempPath(), "UpdateExample", "Updates")
                };
                // Both handlers go through BeginInvoke because they may be raised off the UI
                // thread. The check starts only in Shown, so the form's handle exists by then.
                dialogs.ExitApplication += (o, e) => form.BeginInvoke((MethodInvoker)form.Close);
                Updates.UpdateListDownloadFailed += (u, e) => form.BeginInvoke((MethodInvoker)(() => label.Text += "\nNo update list: " + e.Message));
                form.Shown += (o, e) => Updates.GetUpdates();
            }
            Application.Run(form);
        }
    }
}
