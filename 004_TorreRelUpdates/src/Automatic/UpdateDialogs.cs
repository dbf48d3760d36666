/*
 * Runs the user-facing side of an automatic update. When the static Advanced.Updates reports a
 * newer version, it asks the user, finds a mirror, downloads the files, starts the downloaded
 * executable and asks the host to exit. Each run executes backgroundThread on a pool thread. That
 * thread shows prompts on a second pool thread and blocks on one-shot semaphores, which the dialog
 * buttons and the Advanced.Updates download events release. On Windows major version 6 and above,
 * one TaskDialog is reused and navigated page by page; older systems get MessageBox prompts. All
 * visible wording comes from four replaceable translator delegates that map short keys to format
 * strings.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using TorreRel.Updates.Advanced;
using TorreRel.Windows.Win7API.Dialogs;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TorreRel.Updates.Automatic
{
    /// <summary>
    /// The constructor attaches handlers to static Advanced.Updates events and never detaches them,
    /// so every constructed instance reacts to every update check.
    /// </summary>
    public class UpdateDialogs
    {
        public UpdateDialogs(string name, string author, string authorWebsite, string authorEmail, Version appVersion, bool checkAutomatically = false)
        {
            Enabled = true;
            ProductName = name;
            Author = author;
            // Expands to the roaming AppData folder followed by Author, ProductName and Updates.
            // Each downloaded version gets its own subfolder below it.
            UpdatesTempFolder = Environment.ExpandEnvironmentVariables("%AppData%\\" + Author + "\\" + ProductName + "\\Updates");
            AuthorEmail = authorEmail;
            CheckForUpdatesAutomatically = checkAutomatically;
            ApplicationVersion = appVersion;

            AuthorHyperlink = "<a href=\"" + (authorWebsite.StartsWith("http://") || authorWebsite.StartsWith("https://") ? "" : "http://") + authorWebsite + "\">" + Author + "</a>";
            // Passed as format argument {2} to every dialog text, next to the website link.
            AuthorEmailHyperlink = "<a href=\"mailto:" + AuthorEmail + "\">" + AuthorEmail + "</a>";

            Advanced.Updates.UpdateListAvailable += UpdatesListAvailable;
            Advanced.Updates.UpdateDownloaded += UpdateDownloaded;
            Advanced.Updates.UpdateDownloadFailed += UpdatesFailed;
            Advanced.Updates.UpdateListDownloadFailed += UpdatesListDownloadFailed;
        }

        /// <summary>
        /// Available, Downloading, Downloaded, DownloadFailed and NoMirrorFound are raised from the
        /// background run thread, so their handlers run on that pool thread.
        /// </summary>
        public event UpdateEventHandler Available;
        public event UpdateEventHandler Downloading;
        public event UpdateEventHandler Downloaded;
        public event Advanced.UpdateFailedEventHandler DownloadFailed;
        public event EventHandler NoMirrorFound;
        public event EventHandler AdminRightsRequested;
        public event EventHandler ExitApplication;
        public event EventHandler CheckForUpdatesAutomaticallyEnabled;
        public event EventHandler CheckForUpdatesAutomaticallyDisabled;

        public string ProductName { get; set; }
        public string Author { get; set; }
        public string AuthorHyperlink { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorEmailHyperlink { get; set; }
        public string UpdatesTempFolder { get; set; }
        public bool CheckForUpdatesAutomatically { get; set; }
        public Version ApplicationVersion { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Each translator maps a key such as available, mirror or downloadfailed to a string,
        /// which is then used as a format string. Replacing one changes the wording of every stage.
        /// The defaults return the key prefixed with three exclamation marks for keys they do not
        /// know.
        /// </summary>
        public TranslationHandler CaptionTranslator = DefaultCaptionTranslator;
        public TranslationHandler InstructionTranslator = DefaultInstructionTranslator;
        public TranslationHandler TextTranslator = DefaultTextTranslator;
        public TranslationHandler OtherTranslator = DefaultOtherTranslator;

        /// <summary>
        /// Each semaphore starts at zero with a maximum of one, so it acts as a one-shot signal.
        /// queryWait carries the user's answer to the prompt, and downloadWait carries the outcome
        /// of the download.
        /// </summary>
        Semaphore queryWait = new Semaphore(0, 1);
        Semaphore downloadWait = new Semaphore(0, 1);
        Semaphore permissionWait = new Semaphore(0, 1);

        /// <summary>
        /// The dialog and download handlers write these before releasing the matching semaphore.
        /// backgroundThread reads them after its wait returns.
        /// </summary>
        bool shouldDownload = false;
        bool downloadSuccess = false;
        Exception downloadException = null;
        bool allowElevation = false;

        /// <summary>
        /// Created on the first prompt and kept for later runs. It is also the lock object for
        /// every change made to it or navigation from it.
        /// </summary>
        TaskDialog dialog;

        /// <summary>
        /// Runs one whole update on a pool thread: prompt, mirror lookup, download, launch. It
        /// returns early when another run already holds the named mutex, when the user declines or
        /// closes the prompt, when no mirror is found, or when the download fails.
        /// </summary>
        private void backgroundThread(object context)
        {
            bool createdNew = false;
            // The mutex name is built from Author and ProductName, so it is shared across
            // processes. createdNew is false when the mutex already exists, and then this thread
            // does not own it and the run ends at once.
            var mutex = new Mutex(true, Author + " - Updating - " + ProductName, out createdNew);
            try
            {
                if (!createdNew) return;

                // An answer or a closed dialog left over from an earlier run does not answer this one.
                shouldDownload = false;
                while (queryWait.WaitOne(0)) { }

                // Pool threads are reused, and a thread's name can be set only once.
                if (System.Threading.Thread.CurrentThread.Name == null)
                    System.Threading.Thread.CurrentThread.Name = "UpdateDialogs Runner";

                // Raised before any prompt, with the newest version from the last list check.
                if (Available != null) Available(Advanced.Updates.LastResult.LatestVersion);

                // The prompt is shown on a separate pool thread, so showing it and this thread's
                // wait on queryWait run independently.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    if (System.Threading.Thread.CurrentThread.Name == null)
                        System.Threading.Thread.CurrentThread.Name = "Updates - Show Aero Available";
                    if (AeroDialogs)
                        AeroAvailable(Advanced.Updates.LastResult);
                    else
                        NonAeroAvailable(Advanced.Updates.LastResult);
                }
                );

                // Released by the Download button, by any close of the prompt (Cancel or
                // dismissing it), or by NonAeroAvailable once its message box returns.
                queryWait.WaitOne();
                if (!shouldDownload) return;

                var latestVer = Advanced.Updates.LastResult.LatestVersion;

                // On the Aero path, the dialog moves to a marquee page while BestMirror is read.
                // Older systems show nothing for this step.
                if (AeroDialogs)
                    AeroMirrorSearch(latestVer);

                var mirror = latestVer.BestMirror;

                // With no mirror, NoMirrorFound is raised and an error is shown. The run then ends
                // without downloading.
                if (mirror == null)
                {
                    if (NoMirrorFound != null) NoMirrorFound(this, new EventArgs());
                    if (AeroDialogs)
                        AeroMirrorSearchFailed(latestVer);
                    else
                        NonAeroMirrorSearchFailed(latestVer);
                    return;
                }

                if (Downloading != null) Downloading(latestVer);

                if (AeroDialogs)
                    AeroDownloading(latestVer);

                // Files go into a subfolder named after the new version; for example, version
                // 2.1.0 lands in UpdatesTempFolder\2.1.0. The result comes back through
                // UpdateDownloaded or UpdatesFailed.
                Advanced.Updates.DownloadUpdates(latestVer, Path.Combine(UpdatesTempFolder, latestVer.ApplicationVersion.ToString()), "");

                // Blocks until UpdateDownloaded or UpdatesFailed sets downloadSuccess and releases
                // the semaphore.
                downloadWait.WaitOne();

                // On success, only Downloaded is raised and the run continues to the launch. On
                // failure, DownloadFailed is raised, the error page or message box is shown, and
                // the run ends.
                if (downloadSuccess && Downloaded != null) Downloaded(latestVer);
                else if (!downloadSuccess)
                {
                    if (DownloadFailed != null) DownloadFailed(latestVer, downloadException);
                    if (AeroDialogs)
                        AeroDownloadFailed(latestVer, downloadException);
                    else
                        NonAeroDownloadFailed(latestVer);
                    return;
                }
                // Starts the copy of this executable that was downloaded into the version folder.
                // After the update=[1] marker it passes semicolon-separated fields: install
                // folder, updates folder, new version, running version. Updating 1.0 to 1.1 passes
                // the install path, UpdatesTempFolder, 1.1 and 1.0 in that order.
                var info = new ProcessStartInfo(Path.Combine(Path.Combine(UpdatesTempFolder, latestVer.ApplicationVersion.ToString()), Path.GetFileName(AppExecPath)), "update=[1];" + AppStartupPath + ";" + UpdatesTempFolder + ";" + latestVer.ApplicationVersion.ToString() + ";" + ApplicationVersion.ToString());
                info.UseShellExecute = false;
                // The working directory is the version folder, so relative paths in the started
                // copy resolve against the downloaded files.
                info.WorkingDirectory = Path.Combine(UpdatesTempFolder, latestVer.ApplicationVersion.ToString());
                Process.Start(info);

                // Only the Aero path has a dialog to close; the message boxes have already
                // returned.
                if (AeroDialogs)
                    dialog.Close();

                // The host is asked to exit only after the new process has been started.
                QueueExit();
            }
            finally
            {
                // The run's mutex is released before it is closed, so the next run can own it.
                if (createdNew)
                    mutex.ReleaseMutex();
                if (mutex != null)
                    mutex.Dispose();
            }
        }

        /// <summary>
        /// Default captions, keyed by dialog stage; none of them use placeholders.
        /// </summary>
        private static string DefaultCaptionTranslator(string key)
        {
            switch (key)
            {
                case "available": return "Update Available";
                case "mirror": return "Searching For Mirrors";
                case "nomirror": return "No mirror found";
                case "downloading": return "Downloading update";
                case "downloadfailed": return "Download failed";
                case "permission": return "Administrator Permissions Required";
                case "manual": return "Manual Update";
                default: return "!!!" + key;
            }
        }

        /// <summary>
        /// Default instruction lines, formatted with {0} as ProductName. For available, mirror and
        /// downloading, {1} is the update name.
        /// </summary>
        private static string DefaultInstructionTranslator(string key)
        {
            switch (key)
            {
                case "available": return "{1}";
                case "mirror": return "Searching for a download mirror";
                case "nomirror": return "{0} could not find a mirror";
                case "downloading": return "Downloading {1}";
                case "downloadfailed": return "Failed to download your update";
                case "permission": return "{0} needs Administrator permission to continue";
                case "manual": return "Apply {0} Manually";
                default: return "!!!" + key;
            }
        }

        /// <summary>
        /// Default body texts. For available, the arguments are {0} product, {1} website link, {2}
        /// email link, {3} update name, {4} description, {5} running version, {6} new version and
        /// {7} size. The default therefore lists versions and size, then the description.
        /// </summary>
        private static string DefaultTextTranslator(string key)
        {
            switch (key)
            {
                case "available": return "An update is available for your version of {0}.\nWe recommend you always keep {0} up to date as updates generally improve the stability and security of your applications.\n\tCurrent Version: {5}\n\tLatest Version: {6}\n\tUpdate Size: {7}\n\n{4}";
                case "mirror": return "{0} is busy searching for a mirror from which to download this update.\nFinding the right mirror can help speed up your update process, so please be patient";
                case "nomirror": return "{0} could not find a mirror from which to download your update.\nPlease ensure that you are connected to the internet, and if you are, try again a bit later.\nIf you continue to have this problem, please contact us at {2} or through our website at {1}";
                case "downloading": return "{0} is busy downloading your update now. This may take some time, depending on the size of the update, so please be patient.\nYour update is being downloaded from:";
                case "downloadfailed": return "{0} was unable to download your update. You can view the error details below for more information.\nIf you encounter this problem again, please contact us at {2} or through our website at {1}";
                case "permission": return "{0} cannot write to its install folder while using your user account. In order to perform this update it needs to run as Administrator.\nIf you would rather not run {0} as an administrator then you can choose to apply the update manually by copying the files yourself.";
                case "manual": return "You have chosen to apply this update manually. In order to do this you need to copy the updated files into your {0} install folder.\nClicking on Open Folders will automatically open the update and install folders, from which you can copy the files manually.";
                default: return "!!!" + key;
            }
        }

        /// <summary>
        /// Labels for the buttons, the footer checkbox and the expandable sections, plus
        /// manual-update instructions that use {0} for the product.
        /// </summary>
        private static string DefaultOtherTranslator(string key)
        {
            switch (key)
            {
                case "checkforupdates": return "Check for Updates Automatically";
                case "hidechangelog": return "Hide Changelog";
                case "showchangelog": return "Show Changelog";
                case "download": return "Download";
                case "cancel": return "Cancel";
                case "mirrorname": return "Mirror Name";
                case "mirroraddress": return "Mirror Address";
                case "showexception": return "Show Error Details";
                case "hideexception": return "Hide Error Details";
                case "runasadmin": return "Run as Administrator";
                case "applymanually": return "Apply Manually";
                case "openfolders": return "Open Folders";
                case "close": return "Close";
                case "showinstructions": return "Show Instructions";
                case "hideinstructions": return "Hide Instructions";
                case "manualinstructions": return "To apply this update manually, click Open Folders and then select all the files in the updates folder.\nRight click on them, and choose Copy. Then in the install folder, right click again and choose Paste.\nYou may be asked if you want to continue, choose Continue. Now start {0} again.";
                default: return "!!!" + key;
            }
        }

        /// <summary>
        /// Raising ExitApplication is the only way this class ends the host. With no subscriber,
        /// the application keeps running after the new process starts.
        /// </summary>
        private void QueueExit()
        {
            if (ExitApplication != null) ExitApplication(this, new EventArgs());
        }

        /// <summary>
        /// Major version 6 and above selects the TaskDialog pages; anything lower selects the
        /// MessageBox variants.
        /// </summary>
        bool AeroDialogs
        {
            get
            {
                return Environment.OSVersion.Version.Major >= 6;
            }
        }

        /// <summary>
        /// Rounds to one decimal. 1536 bytes gives 1536*10/1024 = 15, then 1.5KB. 5,000,000 bytes
        /// gives 47.68, rounded to 48, then 4.8MB. Values under 1024 are whole bytes. The number is
        /// turned into text with the current culture's decimal separator.
        /// </summary>
        private string GetSizeString(long size)
        {
            string ret = "";

            if (size < 1024)
            {
                ret = size + "B";
            }
            else if (size < 1024 * 1024)
            {
                ret = Math.Round((double)size * 10 / (1024)) / 10 + "KB";
            }
            else
            {
                ret = Math.Round((double)size * 10 / (1024 * 1024)) / 10 + "MB";
            }

            return ret;
        }

        /// <summary>
        /// The folder the running app was loaded from. It is passed to the new process as the
        /// install folder.
        /// </summary>
        private string AppStartupPath
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Only its file name is used, to find the same executable inside the version folder.
        /// </summary>
        private string AppExecPath
        {
            get
            {
                return Application.ExecutablePath;
            }
        }

        /// <summary>
        /// Shared by all dialogs: a clicked link is opened by passing its LinkText to
        /// Process.Start.
        /// </summary>
        static EventHandler<TaskDialogHyperlinkClickedEventArgs> ProcessStart = (o, e) => Process.Start(e.LinkText);

        /// <summary>
        /// Prepares a page so links in its text are clickable and the details area expands in the
        /// footer. Below major version 6 it returns early, so callers need no check.
        /// </summary>
        private void InitializeDialog(TaskDialog dialog)
        {
            if (Environment.OSVersion.Version.Major < 6) return;

            dialog.ExpansionMode = TaskDialogExpandedDetailsLocation.ExpandFooter;
            dialog.HyperlinksEnabled = true;
            dialog.HyperlinkClick += ProcessStart;
        }

        private void UpdatesNoneAvailable()
        {
            dialog.Caption = CaptionTranslator("noupdates");
            dialog.InstructionText = string.Format(InstructionTranslator("noupdates"), ProductName, ApplicationVersion.ToString(), "");
            dialog.Text = string.Format(TextTranslator("noupdates"), ProductName, AuthorHyperlink, AuthorEmailHyperlink, ApplicationVersion.ToString(), "");
            dialog.Icon = TaskDialogStandardIcon.None;
            dialog.StandardButtons = TaskDialogStandardButtons.Ok;
            dialog.Controls.Clear();

            if (!dialog.Showing)
                dialog.Show();
        }

        /// <summary>
        /// Only a version strictly newer than the running one starts a run. An equal or older
        /// version, or Enabled set to false, is ignored.
        /// </summary>
        private void UpdatesListAvailable(object sender, UpdateEventArgs e)
        {
            if (Enabled && e.LatestVersion.ApplicationVersion > ApplicationVersion)
                ThreadPool.QueueUserWorkItem(new WaitCallback(backgroundThread));
        }

        /// <summary>
        /// Ends the wait at downloadWait with success.
        /// </summary>
        private void UpdateDownloaded(Update update)
        {
            if (!Enabled) return;

            downloadSuccess = true;
            downloadWait.Release();
        }

        /// <summary>
        /// Stores the exception before releasing the semaphore, so backgroundThread can read it for
        /// the failure page once its wait returns.
        /// </summary>
        private void UpdatesFailed(Update update, Exception ex)
        {
            if (!Enabled) return;

            downloadSuccess = false;
            downloadException = ex;
            downloadWait.Release();
        }

        private void UpdatesListDownloadFailed(Update update, Exception ex)
        {

        }

        #region Aero
        /// <summary>
        /// Fills the shared dialog with the prompt page under its lock, then shows it if it is not
        /// already showing.
        /// </summary>
        private void AeroAvailable(UpdateEventArgs e)
        {
            // Because the dialog is reused, controls from an earlier run are cleared and every
            // text is overwritten here.
            if (dialog == null) dialog = new TaskDialog();
            lock (dialog)
            {
                string size = GetSizeString(e.LatestVersion.UpdateSize);

                InitializeDialog(dialog);
                dialog.Controls.Clear();
                dialog.Caption = CaptionTranslator("available");
                dialog.InstructionText = string.Format(InstructionTranslator("available"), ProductName, e.LatestVersion.Name);
                dialog.Text = string.Format(TextTranslator("available"), ProductName, AuthorHyperlink, AuthorEmailHyperlink, e.LatestVersion.Name, e.LatestVersion.Description, ApplicationVersion.ToString(), e.LatestVersion.ApplicationVersion.ToString(), size);
                // The footer checkbox starts at the current setting. Its state is read only when
                // Download is clicked.
                dialog.FooterCheckBoxChecked = CheckForUpdatesAutomatically;
                dialog.FooterCheckBoxText = OtherTranslator("checkforupdates");
                dialog.DetailsExpandedLabel = OtherTranslator("hidechangelog");
                dialog.DetailsCollapsedLabel = OtherTranslator("showchangelog");
                dialog.DetailsExpandedText = e.LatestVersion.ChangeLog;
                dialog.StandardButtons = TaskDialogStandardButtons.None;
                // Cancelable lets the user dismiss the prompt. Dismissing raises Closing, which
                // counts as a decline because shouldDownload stays false.
                dialog.Cancelable = true;
                dialog.Icon = TaskDialogStandardIcon.ShieldQuestion;

                // The buttons are named so their Click handlers can be attached by looking them up
                // in Controls.
                dialog.Controls.Add(new TaskDialogButton()
                {
                    Default = true,
                    Name="dlb",
                    Text = OtherTranslator("download"),
                    ShowElevationIcon=true
                });
                dialog.Controls.Add(new TaskDialogButton()
                {
                    Name="cb",
                    Text=OtherTranslator("cancel")
                });
                ((TaskDialogButton)dialog.Controls["dlb"]).Click += UpdatesDownloadClicked;
                ((TaskDialogButton)dialog.Controls["cb"]).Click += UpdatesCancelClicked;
                // The dialog is reused by later runs, so its handler is added once.
                dialog.Closing -= UpdatesClosing;
                dialog.Closing += UpdatesClosing;
            }

            if (!dialog.Showing)
                dialog.Show();
        }

        /// <summary>
        /// Reports the checkbox state, then answers yes. The checkbox is compared with true and
        /// false explicitly, so a state that is neither raises no event.
        /// </summary>
        private void UpdatesDownloadClicked(object sender, EventArgs e)
        {
            lock (dialog)
            {
                if (dialog.FooterCheckBoxChecked == true)
                {
                    if (CheckForUpdatesAutomaticallyEnabled != null)
                        CheckForUpdatesAutomaticallyEnabled(this, new EventArgs());
                }
                else if (dialog.FooterCheckBoxChecked == false && CheckForUpdatesAutomaticallyDisabled != null)
                {
                    CheckForUpdatesAutomaticallyDisabled(this, new EventArgs());
                }

                shouldDownload = true;
                // Release throws SemaphoreFullException when the count is already one. That
                // exception is swallowed, so a repeated answer does not fault the click handler.
                try { queryWait.Release(); }
                catch { }
            }
        }

        /// <summary>
        /// Declines by closing the dialog. The Closing handler then releases queryWait while
        /// shouldDownload is already false.
        /// </summary>
        private void UpdatesCancelClicked(object sender, EventArgs e)
        {
            shouldDownload = false;
            lock (dialog)
            {
                dialog.Close();
            }
        }

        /// <summary>
        /// Any close of the prompt ends backgroundThread's wait. Whether a download follows depends
        /// on shouldDownload being set before the close.
        /// </summary>
        private void UpdatesClosing(object sender, EventArgs e)
        {
            queryWait.Release();
        }

        /// <summary>
        /// Builds a new page and navigates the shown dialog to it, so the same window moves on. The
        /// page has no buttons and cannot be dismissed, so the marquee stays until the next
        /// navigation.
        /// </summary>
        private void AeroMirrorSearch(Update update)
        {
            TaskDialog tempDialog = new TaskDialog();
            InitializeDialog(tempDialog);
            tempDialog.Caption = CaptionTranslator("mirror");
            tempDialog.InstructionText = string.Format(InstructionTranslator("mirror"), ProductName, update.Name);
            tempDialog.Text = string.Format(TextTranslator("mirror"), ProductName, AuthorHyperlink, AuthorEmailHyperlink, update.Name, update.Description, ApplicationVersion.ToString(), update.ApplicationVersion.ToString());
            tempDialog.StandardButtons = TaskDialogStandardButtons.None;
            tempDialog.Cancelable = false;
            tempDialog.Icon = TaskDialogStandardIcon.ShieldNetwork;
            tempDialog.Controls.Add(new TaskDialogProgressBar() { State = TaskDialogProgressBarState.Marquee });
            lock (dialog)
            {
                dialog.Navigate(tempDialog);
            }
        }

        /// <summary>
        /// An error page with only OK. After it, backgroundThread returns and its mutex is freed.
        /// </summary>
        private void AeroMirrorSearchFailed(Update update)
        {
            TaskDialog tempDialog = new TaskDialog();
            InitializeDialog(tempDialog);
            tempDialog.Caption = CaptionTranslator("nomirror");
            tempDialog.InstructionText = string.Format(InstructionTranslator("nomirror"), ProductName, ApplicationVersion.ToString(), update.ApplicationVersion.ToString());
            tempDialog.Text = string.Format(TextTranslator("nomirror"), ProductName, AuthorHyperlink, AuthorEmailHyperlink, ApplicationVersion.ToString(), update.ApplicationVersion.ToString());
            tempDialog.Icon = TaskDialogStandardIcon.Error;
            tempDialog.StandardButtons = TaskDialogStandardButtons.Ok;
            lock (dialog)
            {
                dialog.Navigate(tempDialog);
            }
        }

        /// <summary>
        /// BestMirror is read again here. backgroundThread has already checked that it is not null
        /// before calling this.
        /// </summary>
        private void AeroDownloading(Update update)
        {
            TaskDialog tempDialog = new TaskDialog();
            InitializeDialog(tempDialog);
            tempDialog.Caption = CaptionTranslator("downloading");
            tempDialog.InstructionText = string.Format(InstructionTranslator("downloading"), ProductName, update.Name);
            tempDialog.Text = string.Format(TextTranslator("downloading"), ProductName, AuthorHyperlink, AuthorEmailHyperlink, ApplicationVersion.ToString(), update.ApplicationVersion.ToString());

            var mirror = update.BestMirror;
            tempDialog.Text += "\n" + OtherTranslator("mirrorname") + ": " + mirror.Name;
            // The address is written as a link, so clicking it opens the mirror through
            // ProcessStart.
            tempDialog.Text += "\n" + OtherTranslator("mirroraddress") + ": <a href=\"" + mirror.Address + "\">" + mirror.Address + "</a>";

            tempDialog.Controls.Clear();
            tempDialog.StandardButtons = TaskDialogStandardButtons.None;
            tempDialog.Cancelable = false;
            tempDialog.Icon = TaskDialogStandardIcon.Information;
            tempDialog.Controls.Add(new TaskDialogProgressBar() { State = TaskDialogProgressBarState.Marquee });
            lock (dialog)
            {
                dialog.Navigate(tempDialog);
            }
        }

        /// <summary>
        /// The exception message goes into an expandable section only when an exception was passed;
        /// otherwise the page shows just the text and OK.
        /// </summary>
        private void AeroDownloadFailed(Update update, Exception ex)
        {
            TaskDialog tempDialog = new TaskDialog();
            InitializeDialog(tempDialog);
            tempDialog.Caption = CaptionTranslator("downloadfailed");
            tempDialog.InstructionText = string.Format(InstructionTranslator("downloadfailed"), ProductName, update.Name);
            tempDialog.Text = string.Format(TextTranslator("downloadfailed"), ProductName, AuthorHyperlink, AuthorEmailHyperlink, ApplicationVersion.ToString(), update.ApplicationVersion.ToString());
            tempDialog.Icon = TaskDialogStandardIcon.Warning;
            if (ex != null)
            {
                tempDialog.DetailsCollapsedLabel = OtherTranslator("showexception");
                tempDialog.DetailsExpandedLabel = OtherTranslator("hideexception");
                tempDialog.DetailsExpandedText = ex.Message;
            }
            tempDialog.Controls.Clear();
            tempDialog.StandardButtons = TaskDialogStandardButtons.Ok;
            lock (dialog)
            {
                dialog.Navigate(tempDialog);
            }
        }
        #endregion

        #region Non-Aero
        /// <summary>
        /// MessageBox blocks this pool thread until answered, and OK means download. queryWait is
        /// released whatever the answer, so backgroundThread always resumes once the box closes.
        /// </summary>
        private void NonAeroAvailable(UpdateEventArgs e)
        {
            string size = GetSizeString(e.LatestVersion.UpdateSize);

            shouldDownload = MessageBox.Show(
                string.Format(
                    TextTranslator("available"),
                    ProductName,
                    AuthorHyperlink,
                    AuthorEmailHyperlink,
                    e.LatestVersion.Name,
                    e.LatestVersion.Description,
                    ApplicationVersion.ToString(),
                    e.LatestVersion.ApplicationVersion.ToString(),
                    size
                ),
                string.Format(
                    InstructionTranslator("available"),
                    ProductName,
                    e.LatestVersion.Name
                ),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information
            ) == DialogResult.OK;

            queryWait.Release();
        }

        /// <summary>
        /// Called on the background run thread itself, since the non-Aero path has no dialog to
        /// navigate.
        /// </summary>
        private void NonAeroMirrorSearchFailed(Update update)
        {
            MessageBox.Show(
                string.Format(
                    TextTranslator("nomirror"),
                    ProductName,
                    AuthorHyperlink, 
                    AuthorEmailHyperlink, 
                    update.Name, 
                    update.Description, 
                    ApplicationVersion.ToString(), 
                    update.ApplicationVersion.ToString()
                ),
                string.Format(
                    InstructionTranslator("nomirror"), 
                    ProductName, 
                    update.Name
                ),
                MessageBoxButtons.OK, 
                MessageBoxIcon.Error
            );
        }

        /// <summary>
        /// Works like the no-mirror box but for a failed download. The exception details are not
        /// shown here.
        /// </summary>
        private void NonAeroDownloadFailed(Update update)
        {
            MessageBox.Show(
                string.Format(
                    TextTranslator("downloadfailed"), 
                    ProductName, AuthorHyperlink, AuthorEmailHyperlink, 
                    update.Name, 
                    update.Description, 
                    ApplicationVersion.ToString(), 
                    update.ApplicationVersion.ToString()
                ), 
                string.Format(
                    InstructionTranslator("downloadfailed"), 
                    ProductName, 
                    update.Name
                ),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
        #endregion
    }
}
