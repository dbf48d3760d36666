/*
 * Handles an unhandled-exception event by writing an optional text crash log and then sending a
 * crash report to a server. It blocks the crashing thread until the send finishes. The static
 * properties are shared settings that must be assigned before the handler runs, and a null
 * CrashLogFolder skips the log file. On OS major version 6 or later, a progress dialog is shown on
 * a pool thread and closed after the report is sent.
 */
using System;
using System.Collections.Generic;
using TorreRel.Net.Web;
using System.IO;
using System.Threading;

namespace TorreRel.Net.CrashReporting
{
	public static class CrashManager
	{
		public static String Server { get; set; }
		public static String Referrer { get; set; }
		public static String Username { get; set; }
		public static String Password { get; set; }
		/// <summary>
		/// When this is null, the report is sent with application id 0.
		/// </summary>
		public static WebCrashReport.Applications? Application { get; set; }
		public static String CrashLogFolder { get; set; }
		public static String ApplicationName { get; set; }

		public static void OnUnhandledException(Object sender, UnhandledExceptionEventArgs e)
		{
			if (CrashLogFolder != null)
			{
				Exception ex = e.ExceptionObject as Exception;
				// The folder is created when needed so that the first crash can still be logged.
				if (!Directory.Exists(CrashLogFolder)) { Directory.CreateDirectory(CrashLogFolder); }
				// The timestamp in the file name uses dashes instead of colons, which Windows file
				// names cannot contain.
				using (StreamWriter sw = new StreamWriter(Path.Combine(
					CrashLogFolder,
					"Crash - " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt")))
				{
					sw.WriteLine(ApplicationName + " Application Crash");
					sw.WriteLine("OS: " + Environment.OSVersion.VersionString);
					sw.WriteLine("64-Bit: " + (IntPtr.Size == 8 ? "Yes" : "No"));
					sw.WriteLine(".NET Version: " + Environment.Version.ToString());
					sw.WriteLine("Command Line: " + Environment.CommandLine);
					sw.WriteLine();
					sw.WriteLine("Exception Message");
					sw.WriteLine(ex.Message);
					sw.WriteLine();
					sw.WriteLine("Exception Target Site");
					sw.WriteLine(ex.TargetSite.DeclaringType.FullName + " - " + ex.TargetSite.Name);
					sw.WriteLine();
					sw.WriteLine("Stack Trace");
					sw.WriteLine(ex.StackTrace);
				}
			}

			TorreRel.Windows.Win7API.Dialogs.TaskDialog crashReportDialog = null;

			if (Environment.OSVersion.Version.Major >= 6) // Vista, 7, 8 (6.0, 6.1, 6.2)
			{
				crashReportDialog = new TorreRel.Windows.Win7API.Dialogs.TaskDialog();
				crashReportDialog.Caption = "Sending Crash Report";
				crashReportDialog.InstructionText = "Sending Crash Report";
				crashReportDialog.Text = "NETKey is in the process of sending a crash report to our servers.\nThis will help us find ways to make our applications better for you. Please be patient.";
				crashReportDialog.StandardButtons = TorreRel.Windows.Win7API.Dialogs.TaskDialogStandardButtons.Close;
				crashReportDialog.Icon = TorreRel.Windows.Win7API.Dialogs.TaskDialogStandardIcon.Error;
				crashReportDialog.DetailsExpandedText = "Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\nException: " + (e.ExceptionObject as Exception).Message + "\nSource: " + (e.ExceptionObject as Exception).Source;
				crashReportDialog.DetailsExpandedLabel = "Hide Crash Information";
				crashReportDialog.DetailsCollapsedLabel = "Show Crash Information";
				// Show is not awaited, so the handler continues straight on to sending the report.
				ThreadPool.QueueUserWorkItem(delegate(Object o)
				{
					// Win7 API requires a second thread
					((TorreRel.Windows.Win7API.Dialogs.TaskDialog)o).Show();
				}, crashReportDialog);
			}

			// The semaphore starts with no free slot, so WaitOne blocks until the sending work
			// item releases it.
			Semaphore waitForMe = new Semaphore(0, 1);
			ThreadPool.QueueUserWorkItem(delegate(Object o)
			{
				// Release sits in finally so the wait ends even if sending throws. Without the
				// wait, the process could exit before the report is sent.
				try
				{
					WebCrashReport.SendCrashReport(Server, new MD5Credentials(Username, Password),
						Referrer, Application.HasValue ? (Int32)Application.Value : 0, o as Exception);
					// Closes the dialog only if it was created and is still showing.
					if (crashReportDialog != null && crashReportDialog.Showing) { crashReportDialog.Close(); }
				}
				finally { waitForMe.Release(); }
			}, e.ExceptionObject);
			
			waitForMe.WaitOne();
		}
	}
}
