// Stand-in for the wrapper of the Windows task dialog (TaskDialog),
// which this machine does not have: a plain Windows Forms window with the caption, instruction,
// text, icon, progress bar, buttons, expandable details and footer check box of the dialog.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorreRel.Windows.Win7API.Dialogs
{
    [Flags]
    public enum TaskDialogStandardButtons
    {
        None = 0,
        Ok = 1,
        Close = 2
    }

    public enum TaskDialogStandardIcon
    {
        None,
        Information,
        Warning,
        Error,
        ShieldQuestion,
        ShieldNetwork
    }

    public enum TaskDialogExpandedDetailsLocation
    {
        ExpandContent,
        ExpandFooter
    }

    public enum TaskDialogProgressBarState
    {
        Normal,
        Marquee
    }

    public class TaskDialogHyperlinkClickedEventArgs : EventArgs
    {
        public TaskDialogHyperlinkClickedEventArgs(string linkText)
        {
            LinkText = linkText;
        }

        public string LinkText { get; private set; }
    }

    public abstract class TaskDialogControl
    {
        public string Name { get; set; }
    }

    public class TaskDialogButton : TaskDialogControl
    {
        public string Text { get; set; }
        public bool Default { get; set; }
        public bool ShowElevationIcon { get; set; }
        public event EventHandler Click;

        internal void OnClick()
        {
            if (Click != null)
                Click(this, EventArgs.Empty);
        }
    }

    public class TaskDialogProgressBar : TaskDialogControl
    {
        public TaskDialogProgressBarState State { get; set; }
    }

    public class TaskDialogControlCollection : Collection<TaskDialogControl>
    {
        public TaskDialogControl this[string name]
        {
            get
            {
                foreach (TaskDialogControl control in this)
                    if (control.Name == name)
                        return control;
                return null;
            }
        }
    }

    public class TaskDialog
    {
        private readonly object sync = new object();
        private Form form;
        private TaskDialog page;
        private bool closeRequested;

        public TaskDialog()
        {
            Controls = new TaskDialogControlCollection();
            Caption = InstructionText = Text = "";
        }

        public string Caption { get; set; }
        public string InstructionText { get; set; }
        public string Text { get; set; }
        public TaskDialogStandardIcon Icon { get; set; }
        public TaskDialogStandardButtons StandardButtons { get; set; }
        public string DetailsExpandedText { get; set; }
        public string DetailsExpandedLabel { get; set; }
        public string DetailsCollapsedLabel { get; set; }
        public TaskDialogExpandedDetailsLocation ExpansionMode { get; set; }
        public string FooterCheckBoxText { get; set; }
        public bool? FooterCheckBoxChecked { get; set; }
        public bool Cancelable { get; set; }
        public bool HyperlinksEnabled { get; set; }
        public TaskDialogControlCollection Controls { get; private set; }
        public bool Showing { get; private set; }

        public event EventHandler<TaskDialogHyperlinkClickedEventArgs> HyperlinkClick;
        public event EventHandler Closing;

        /// <summary>
        /// Shows the window and returns when it has closed.
        /// </summary>
        public void Show()
        {
            lock (sync)
            {
                page = this;
                closeRequested = false;
                Showing = true;
                form = new Form { FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximizeBox = false, MinimizeBox = false };
            }
            form.FormClosing += (o, e) => { if (Closing != null) Closing(this, EventArgs.Empty); };
            form.Shown += (o, e) => { lock (sync) if (closeRequested) form.Close(); };
            Build();
            // Application.Run needs a thread with no message loop already running, unlike the
            // Windows task dialog, which runs its own modal loop from a UI thread.
            Application.Run(form);
            lock (sync)
            {
                Showing = false;
                form.Dispose();
                form = null;
            }
        }

        /// <summary>
        /// Closes the window; may be called from any thread.
        /// </summary>
        public void Close()
        {
            lock (sync)
            {
                closeRequested = true;
                if (form != null && form.IsHandleCreated)
                    form.BeginInvoke((MethodInvoker)form.Close);
            }
        }

        /// <summary>
        /// Shows the other dialog's content in this open window.
        /// </summary>
        public void Navigate(TaskDialog other)
        {
            lock (sync)
            {
                page = other;
                if (form != null && form.IsHandleCreated)
                    form.BeginInvoke((MethodInvoker)Build);
            }
        }

        private void Build()
        {
            TaskDialog p = page;
            form.SuspendLayout();
            form.Controls.Clear();
            form.Text = p.Caption;
            form.ControlBox = p.Cancelable;
            FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12), MaximumSize = new Size(520, 0) };
            Icon icon = IconOf(p.Icon);
            if (icon != null)
                panel.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Size(32, 32) });
            panel.Controls.Add(new Label { Text = p.InstructionText, AutoSize = true, MaximumSize = new Size(490, 0), Font = new Font(form.Font.FontFamily, 11, FontStyle.Bold) });
            panel.Controls.Add(TextControl(p));
            foreach (TaskDialogControl control in p.Controls)
            {
                TaskDialogProgressBar bar = control as TaskDialogProgressBar;
                if (bar != null)
                    panel.Controls.Add(new ProgressBar { Name = bar.Name, Width = 480, Style = bar.State == TaskDialogProgressBarState.Marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks });
            }
            // ExpansionMode is ignored here and the details always sit above the buttons, whereas
            // the Windows task dialog shows them in the footer area for ExpandFooter.
            if (!string.IsNullOrEmpty(p.DetailsExpandedText))
            {
                Label details = new Label { Text = p.DetailsExpandedText, AutoSize = true, MaximumSize = new Size(490, 0), Visible = false };
                Button toggle = new Button { Text = p.DetailsCollapsedLabel ?? "Show Details", AutoSize = true };
                toggle.Click += (o, e) =>
                {
                    details.Visible = !details.Visible;
                    toggle.Text = details.Visible ? p.DetailsExpandedLabel ?? "Hide Details" : p.DetailsCollapsedLabel ?? "Show Details";
                };
                panel.Controls.Add(toggle);
                panel.Controls.Add(details);
            }
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            foreach (TaskDialogControl control in p.Controls)
            {
                TaskDialogButton button = control as TaskDialogButton;
                if (button == null)
                    continue;
                // ShowElevationIcon is ignored here, while the Windows task dialog draws the
                // shield icon on such a button.
                Button b = new Button { Name = button.Name, Text = button.Text, AutoSize = true };
                b.Click += (o, e) => button.OnClick();
                buttons.Controls.Add(b);
                if (button.Default)
                    form.AcceptButton = b;
            }
            foreach (TaskDialogStandardButtons standard in new[] { TaskDialogStandardButtons.Ok, TaskDialogStandardButtons.Close })
                if ((p.StandardButtons & standard) == standard)
                {
                    Button b = new Button { Text = standard == TaskDialogStandardButtons.Ok ? "OK" : "Close", AutoSize = true };
                    b.Click += (o, e) => form.Close();
                    buttons.Controls.Add(b);
                }
            panel.Controls.Add(buttons);
            if (p.FooterCheckBoxText != null)
            {
                CheckBox box = new CheckBox { Text = p.FooterCheckBoxText, AutoSize = true, Checked = p.FooterCheckBoxChecked == true };
                box.CheckedChanged += (o, e) => p.FooterCheckBoxChecked = box.Checked;
                panel.Controls.Add(box);
            }
            form.Controls.Add(panel);
            panel.Size = panel.PreferredSize;
            form.ResumeLayout();
        }

        /// <summary>
        /// The text, with its &lt;a href="..."&gt; links made clickable when hyperlinks are enabled.
        /// </summary>
        private Control TextControl(TaskDialog p)
        {
            if (!p.HyperlinksEnabled)
                return new Label { Text = p.Text, AutoSize = true, MaximumSize = new Size(490, 0) };
            LinkLabel label = new LinkLabel { AutoSize = true, MaximumSize = new Size(490, 0) };
            string text = "";
            Regex link = new Regex("<a href=\"([^\"]*)\">(.*?)</a>");
            MatchCollection links = link.Matches(p.Text);
            int last = 0;
            foreach (Match m in links)
            {
                text += p.Text.Substring(last, m.Index - last) + m.Groups[2].Value;
                last = m.Index + m.Length;
            }
            label.Text = text + p.Text.Substring(last);
            label.Links.Clear();
            int removed = 0;
            foreach (Match m in links)
            {
                label.Links.Add(m.Index - removed, m.Groups[2].Length, m.Groups[1].Value);
                removed += m.Length - m.Groups[2].Length;
            }
            label.LinkClicked += (o, e) =>
            {
                if (p.HyperlinkClick != null)
                    p.HyperlinkClick(p, new TaskDialogHyperlinkClickedEventArgs((string)e.Link.LinkData));
            };
            return label;
        }

        private static Icon IconOf(TaskDialogStandardIcon icon)
        {
            switch (icon)
            {
                case TaskDialogStandardIcon.Information: return SystemIcons.Information;
                case TaskDialogStandardIcon.Warning: return SystemIcons.Warning;
                case TaskDialogStandardIcon.Error: return SystemIcons.Error;
                case TaskDialogStandardIcon.ShieldQuestion: return SystemIcons.Question;
                case TaskDialogStandardIcon.ShieldNetwork: return SystemIcons.Shield;
                default: return null;
            }
        }
    }
}
