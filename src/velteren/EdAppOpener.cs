/*
 * Runs a splash-screen form with a tray icon that passes custom-protocol URLs on to external
 * applications. A parsed EdUrl arrives through the constructor, or later through a WM_COPYDATA
 * message. StartEdAppWithUrl picks the EdApp implementation whose protocol prefixes the URL's
 * protocol, shows any parse errors and, if starting is allowed, runs the background worker. The
 * worker starts the application when no live process is recorded for its app id, stores the
 * process id in appids2pid and sends that process the open URL. The completion handler hides the
 * form, clears the URL parameters and exits when no process id was recorded; a user close only
 * hides the form, so the tray icon stays to receive further requests.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace velteren
{
    internal class EdAppOpener : Form
    {
        /// <summary>
        /// Log entries from this form go to the logger named after edkoko.AppStarter, not after
        /// this class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(edkoko.AppStarter));

        /// <summary>
        /// Maps each app id to the process id this form started for it. DoWork writes it on the
        /// worker thread and the completion handler reads it, hence a concurrent dictionary. This
        /// form never removes entries, so a recorded pid is checked with IsProcessRunning before it
        /// is reused.
        /// </summary>
        private readonly IDictionary<string, int> appids2pid = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
        /// <summary>
        /// Static, so app selection and start are serialized across all instances of this form in
        /// the process.
        /// </summary>
        private static readonly object lockObject = new object();

        #region main
        /// <summary>
        /// Implementation chosen for the current URL; it is reset to null before each selection and
        /// is read by the worker and the completion handler.
        /// </summary>
        private EdApp edApp;
        /// <summary>
        /// Set only by MenuItemExit_Click; it lets EdAppOpener_FormClosing allow a user close
        /// instead of hiding the form.
        /// </summary>
        private bool doClose;
        /// <summary>
        /// Current request; WndProc replaces it only while the worker is idle.
        /// </summary>
        private EdUrl edUrl;

        #endregion main

        #region ctor

        public EdAppOpener()
        {
            InitializeComponent();
            Text = notifyIcon.Text = Application.ProductName;
            CenterToScreen();
            this.productLabel.BackColor = this.copyrightLabel.BackColor = Color.Transparent;
            this.copyrightLabel.Text = "© 2010 - " + DateTime.Now.Year.ToString() + " " + Application.CompanyName;
        }

        /// <summary>
        /// Handles the startup URL at once. StartEdApp shows the form only when an application
        /// matched and the URL parsed without a blocking error.
        /// </summary>
        public EdAppOpener(EdUrl edUrl) : this()
        {
            this.edUrl = edUrl;
            this.StartEdAppWithUrl();
        }

        /// <summary>
        /// The caller must ensure that the worker is idle and edApp is set, because RunWorkerAsync
        /// throws if the worker is busy. The wait cursor and the marquee are reset in
        /// BackgroundWorker_RunWorkerCompleted.
        /// </summary>
        private void StartEdApp()
        {
            this.Show();
            Application.UseWaitCursor = true;
            StartProgress();
            backgroundWorker.RunWorkerAsync();
        }

        #endregion ctor

        #region events
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Application.UseWaitCursor = false;

            this.StopProgress();

            // This must run before ClearParameters, which would make HasQuery false. A request
            // with an open query hides the splash screen; one without a query leaves it visible.
            if (this.edUrl.HasQuery())
            {
                this.Hide();
            }

            // master EXIT
            int pid = appids2pid.ContainsKey(this.edApp.GetAppId()) ? appids2pid[this.edApp.GetAppId()] : -1;
            // After each run the map is empty, so GetProtocol and GetQuery on this EdUrl return
            // null; a later request needs a new EdUrl from WndProc.
            this.edUrl.ClearParameters();
            // pid is -1 whenever the dictionary is empty, so this exits only when no process id
            // was ever recorded, e.g. every start failed or only the StartAppNew path ran.
            // Otherwise the program stays in the tray to forward later URLs.
            if (pid == -1 && appids2pid.Count == 0)
            {
                // Passes null EventArgs; the handler does not read its arguments.
                this.MenuItemExit_Click(this, null);
            }
        }

        private void StartEdAppWithUrl()
        {
            // A request that arrives while the worker is busy is logged and dropped, not queued.
            if (this.backgroundWorker.IsBusy)
            {
                if (this.edApp != null && this.edUrl.HasQuery())
                {
                    Log.Error("Backgroundworker is busy for " + this.edApp.GetAppId() + " with url '" + this.edUrl.GetQuery() + "'");
                }
                else
                {
                    Log.Error("Backgroundworker is busy");
                }
            }
            else
            {
                lock (lockObject)
                {
                    // This is the EdUrl's own list, so EdUrl's parse errors and the protocol error
                    // below are shown together in one message box.
                    List<string> errMsgs = this.edUrl.errorMessages;
                    this.edApp = null;
                    // The first implementation whose protocol is a prefix of the URL protocol
                    // wins. With 'ab' listed before 'abc', URL protocol 'abc' selects 'ab', so the
                    // order of EdApp.Impls() decides.
                    foreach (EdApp impl in EdApp.Impls())
                    {
                        if (this.edUrl.GetProtocol().StartsWith(impl.GetProtocol()))
                        {
                            this.edApp = impl;
                            break;
                        }
                    }
                    if (this.edApp == null)
                    {
                        string err = "No application associated to protocol '" + this.edUrl.GetProtocol() + "'";
                        errMsgs.Add(err);
                    }
                    else
                    {
                        // The splash logo shows the chosen application's image instead of the
                        // designer default.
                        this.productLabel.Image = this.edApp.GetImage();
                    }

                    StringBuilder msgBuilder = new StringBuilder();
                    errMsgs.ForEach(e =>
                    {
                        Log.Error(e);
                        msgBuilder.AppendLine(e);
                    });
                    if (msgBuilder.Length > 0)
                    {
                        // This is modal and is shown while lockObject is held.
                        MessageBox.Show(msgBuilder.ToString(), Application.ProductName + " Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    // A start needs both isStartingOk, which EdUrl clears only for a malformed
                    // wirtschaftsjahr, and a matched application. An unmatched protocol only shows
                    // the error.
                    if (this.edUrl.isStartingOk && this.edApp != null)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug("Init start of " + this.edApp.GetAppId() + " with clean query '" + this.edUrl.GetOpenUrlForApp() + "'");
                        }
                        StartEdApp();
                    }
                }
            }

        }

        private void StartProgress()
        {
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 100;
            progressBar.Visible = true;
        }

        private void StopProgress()
        {
            // Continuous style and speed 0 stop the marquee animation before the bar is hidden.
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.MarqueeAnimationSpeed = 0;
            progressBar.Visible = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread. If the open URL carries parameters, it reuses or starts a
        /// tracked process and sends it the URL. Otherwise it launches an untracked instance via
        /// StartAppNew.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (EdUrl.IsOpenUrlForAppValid(this.edUrl.GetOpenUrlForApp()))
            {
                // The value is 0 when no process is recorded; 0 and negative values both force a
                // start.
                var pid = appids2pid.ContainsKey(this.edApp.GetAppId()) ? appids2pid[this.edApp.GetAppId()] : 0;
                Log.Debug("BackgroundWorker start work");
                // A recorded pid is reused only while IsProcessRunning confirms it. A closed
                // application is started again and its new pid overwrites the entry.
                if (pid <= 0 || !this.edApp.IsProcessRunning(pid))
                {
                    // A 'url' parameter in the request overrides the configured JNLP address.
                    var url = this.edUrl.GetJnlpUrl(this.edApp.GetAppId());
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug("Start " + this.edApp.GetAppId() + " with url '" + url + "'");
                    }
                    try
                    {
                        pid = this.edApp.StartApp(url);
                        // The entry is written only after StartApp returns, so a start that throws
                        // leaves the dictionary unchanged.
                        appids2pid[this.edApp.GetAppId()] = pid;
                    }
                    catch (Exception ex)
                    {
                        var msg = ex.ToString();
                        Log.Error(msg);
                        MessageBox.Show(msg, Application.ProductName + " Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                if (Log.IsDebugEnabled) {
                    Log.Debug(string.Format("{0} is running with pid={1}", this.edApp.GetAppId(), pid));
                }

                // Only a positive pid receives the open URL; a pid of 0 or less is logged but gets
                // nothing.
                if (pid > 0)
                {
                    var url = this.edUrl.GetOpenUrlForApp();
                    Log.Info(string.Format("Open {0} with pid '{1}' and open url '{2}'", this.edApp.GetAppId(), pid, url));
                    if (EdUrl.IsOpenUrlForAppValid(url))
                    {
                        var rc = this.edApp.CallAppPid(pid, url);
                        // Any nonzero return code counts as failure and is only logged, with no
                        // message to the user.
                        if (rc != 0)
                        {
                            Log.Error(string.Format("Error on {0} with pid '{1}' and open url '{2}': {3}", this.edApp.GetAppId(), pid, url, rc));
                        }
                    }
                    else
                    {
                        Log.Info("Nothing to open on " + this.edApp.GetAppId());
                    }

                }
            }
            else
            {
                // With no open parameters the application is started from its JNLP URL alone and
                // no pid is recorded, which lets the completion handler exit if nothing else is
                // tracked.
                var url = this.edUrl.GetJnlpUrl(this.edApp.GetAppId());
                Log.Debug("Start " + this.edApp.GetAppId() + " with url '" + url + "' without waiting");
                try
                {
                    this.edApp.StartAppNew(url);
                }
                catch (Exception ex)
                {
                    var msg = ex.ToString();
                    Log.Error(msg);
                    MessageBox.Show(msg, Application.ProductName + " Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Receives URLs from other processes: WM_COPYDATA with dwData 2 carries a zero-terminated
        /// ANSI string in lpData. All other messages go to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == MessageHandler.WM_COPYDATA)
            {
                // WPARAM contains the window handle of the sender in this case and LPARAM a pointer to a COPYDATASTRUCT
                var cds = (MessageHandler.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(MessageHandler.COPYDATASTRUCT));
                int dataType = (int)cds.dwData;
                switch (dataType)
                {
                    case 2:
                        var url = Marshal.PtrToStringAnsi(cds.lpData);
                        // The running worker and its completion read edUrl: it stays until they are done.
                        if (!this.backgroundWorker.IsBusy)
                        {
                            this.edUrl = new EdUrl(url);
                        }
                        // This is called even while the worker is busy, so the dropped request is
                        // logged.
                        this.StartEdAppWithUrl();
                        break;
                    // Any other data type is logged and shown in a message box, and the message
                    // still counts as handled.
                    default:
                        string msg = string.Format("Unrecognized data type = {0}.", dataType);
                        Log.Error(msg);
                        MessageBox.Show(msg, "SendMessageDemo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                }
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Restores the splash form and brings it to the front, undoing a Hide from FormClosing or
        /// from the completion handler.
        /// </summary>
        private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            this.Activate();
        }

        /// <summary>
        /// The completion handler also calls this directly, with null EventArgs, when no process is
        /// tracked.
        /// </summary>
        private void MenuItemExit_Click(object sender, EventArgs e)
        {
            this.doClose = true; // otherwise form closing will be denied
            this.Close();
            Application.Exit();
        }

        /// <summary>
        /// Opens UrlForm modally with this form as owner. Any exception from creating or showing it
        /// is logged and shown instead of propagating.
        /// </summary>
        private void OpenUrlDialog()
        {
            try
            {
                using (var dialog = new UrlForm())
                {
                    dialog.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                var msg = ex.ToString();
                Log.Error(msg);
                MessageBox.Show(msg, "UrlDialog Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MenuItemConfigure_Click(object sender, EventArgs e)
        {
            this.OpenUrlDialog();
        }

        private void EdAppOpener_DoubleClick(object sender, EventArgs e)
        {
            this.OpenUrlDialog();
        }

        /// <summary>
        /// Only UserClosing is intercepted; other reasons, such as Application.Exit or a Windows
        /// shutdown, close the form normally. Hiding keeps the form and its tray icon alive for
        /// further WM_COPYDATA requests.
        /// </summary>
        private void EdAppOpener_FormClosing(object sender, FormClosingEventArgs e)
        {
            // close is only possible with doClose
            if (!this.doClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        #endregion events

        #region Designer created code

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The components container owns the tray icon and its context menu, so disposing the form
        /// also removes the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One worker per form; its IsBusy flag is what serializes requests in StartEdAppWithUrl
        /// and WndProc.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EdAppOpener));
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuItemConfigure = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.copyrightLabel = new System.Windows.Forms.Label();
            this.productLabel = new System.Windows.Forms.Label();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker_DoWork);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorker_RunWorkerCompleted);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "solvaria Opener";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.NotifyIcon_MouseDoubleClick);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemConfigure,
            this.menuItemExit});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(163, 68);
            // 
            // menuItemConfigure
            // 
            this.menuItemConfigure.Name = "menuItemConfigure";
            this.menuItemConfigure.Size = new System.Drawing.Size(162, 32);
            this.menuItemConfigure.Text = "Configure";
            this.menuItemConfigure.Click += new System.EventHandler(this.MenuItemConfigure_Click);
            // 
            // menuItemExit
            // 
            this.menuItemExit.Name = "menuItemExit";
            this.menuItemExit.Size = new System.Drawing.Size(162, 32);
            this.menuItemExit.Text = "Exit";
            this.menuItemExit.Click += new System.EventHandler(this.MenuItemExit_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(13, 263);
            this.progressBar.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(544, 16);
            this.progressBar.TabIndex = 2;
            // 
            // copyrightLabel
            // 
            this.copyrightLabel.AutoSize = true;
            this.copyrightLabel.Location = new System.Drawing.Point(22, 300);
            this.copyrightLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.copyrightLabel.Name = "copyrightLabel";
            this.copyrightLabel.Size = new System.Drawing.Size(241, 25);
            this.copyrightLabel.TabIndex = 3;
            this.copyrightLabel.Text = "(c) 2010 - heute solvaria AG";
            // 
            // productLabel
            // 
            this.productLabel.Image = global::velteren.Properties.Resources.edrewe_schriftzug;
            this.productLabel.Location = new System.Drawing.Point(45, 54);
            this.productLabel.Margin = new System.Windows.Forms.Padding(0);
            this.productLabel.MaximumSize = new System.Drawing.Size(243, 58);
            this.productLabel.MinimumSize = new System.Drawing.Size(243, 58);
            this.productLabel.Name = "productLabel";
            this.productLabel.Size = new System.Drawing.Size(243, 58);
            this.productLabel.TabIndex = 4;
            // 
            // EdAppOpener
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackgroundImage = global::velteren.Properties.Resources.splashscreen;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(570, 333);
            this.ControlBox = false;
            this.Controls.Add(this.productLabel);
            this.Controls.Add(this.copyrightLabel);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EdAppOpener";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "solvaria-opener";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EdAppOpener_FormClosing);
            this.DoubleClick += new System.EventHandler(this.EdAppOpener_DoubleClick);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem menuItemExit;
        private ProgressBar progressBar;
        private Label copyrightLabel;
        private Label productLabel;
        private ToolStripMenuItem menuItemConfigure;

        #endregion
    }
}
