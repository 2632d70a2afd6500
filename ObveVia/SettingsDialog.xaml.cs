/*
 * Modal dialog that edits a GeneralSettings object and keeps a Windows Task Scheduler task in step
 * with it. Toggling the schedule checkbox creates, enables or disables the task at once, so Cancel
 * must restore the task's enabled state from the saved settings, while OK copies the form into the
 * settings and rewrites the task's command line. Every change to a task definition is stored
 * through ReRegisterTask, which swallows access and null failures. Callers use ShowTheDialog,
 * which blocks until the dialog closes and returns the instance it was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32.TaskScheduler;

using ObveVia;
using ConsoleWriter;

namespace ObveVia
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        private GeneralSettings _generalSettings;

        /// <summary>
        /// Every method finds the task by this name, searching all scheduler folders.
        /// </summary>
        private const string TASK_NAME = "SyncJob Calendar Scheduled Synchronization";
        private const string TASK_DESCRIPTION = "Generated Task to synchronize your Groupwise Calendar with your Google Calendar. This will use a CLI-version of SyncJob to synchronize invisibly.";
        private const string APP_EXE_NAME = "SyncJobRunnerW.exe";
        private const string TASK_REGISTER_ERROR = "Unable to configure the Scheduled Task in Windows. Please edit the task using Control Panel -> Administrative Tools -> Task Scheduler\nor try running SyncJob as Administrator.";
        /// <summary>
        /// Shown when the stored day count is below 1.
        /// </summary>
        private const int DEF_PAST_DAYS = 30;
        private const int DEF_FUTURE_DAYS = 180;

        public SettingsDialog(GeneralSettings gs, bool isLicensed)
        {
            this._generalSettings = gs;
            // Controls must exist before PopulateDialog writes to them.
            InitializeComponent();
            PopulateDialog(isLicensed);
        }

        private void PopulateDialog(bool isLicensed)
        {
            cbTurnOn.IsChecked = _generalSettings.ScheduleEnabled;
            cbEnableRoaming.IsChecked = _generalSettings.RoamingEnabled;
            tbConfigPath.Text = _generalSettings.RoamingPath;

            tbProxyUsername.Text = _generalSettings.ProxyUsername;
            pbProxyPass.Password = _generalSettings.ProxyPassword;
            // A stored value of 0 or less shows the default, e.g. PastDays 0 displays "30".
            tbPast.Text = (this._generalSettings.PastDays < 1 ? DEF_PAST_DAYS : this._generalSettings.PastDays).ToString();
            tbFuture.Text = (this._generalSettings.FutureDays < 1 ? DEF_FUTURE_DAYS : this._generalSettings.FutureDays).ToString();

            tbPast.IsEnabled = isLicensed;
            tbFuture.IsEnabled = isLicensed;
        }

        /// <summary>
        /// Edits to an existing definition are only kept once ReRegisterTask calls RegisterChanges.
        /// </summary>
        private void cbTurnOn_Checked(object sender, RoutedEventArgs e)
        {
            bOpenSchedule.IsEnabled = true;
            TaskService ts = new TaskService();
            Task theTask = ts.FindTask(TASK_NAME, true);
            if (theTask != null)
            {
                theTask.Definition.Settings.Enabled = true;
            }
            else
            {
                try
                {
                    // The arguments become, for example, -rdp="C:\P" -usr=bob with roaming on, or
                    // " -usr=bob" with roaming off; the working folder is the application path.
                    theTask = ts.AddTask(TASK_NAME,
                        new TimeTrigger(),
                        new ExecAction(APP_EXE_NAME, (this._generalSettings.RoamingEnabled ?
                            "-rdp=\"" + this._generalSettings.RoamingPath + "\"" : "") +
                            " -usr=" + this._generalSettings.GwUsername, ObveVia.MainWindow.ApplicationPath()),
                        null,
                        null,
                        Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken);

                    TaskDefinition tdi = theTask.Definition;
                    tdi.RegistrationInfo.Description = TASK_DESCRIPTION;
                    tdi.RegistrationInfo.Author = "SyncJob";
                    // After creation the task is set to run as the SYSTEM service account with
                    // highest rights, then shown in the wizard for the user to finish.
                    tdi.Principal.UserId = "SYSTEM";
                    tdi.Principal.LogonType = TaskLogonType.ServiceAccount;
                    tdi.Principal.RunLevel = TaskRunLevel.Highest;

                    TaskSchedulerWizard helper = new TaskSchedulerWizard(theTask, false);
                    helper.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
                    helper.AvailablePages = (TaskSchedulerWizard.AvailableWizardPages)107;
                    helper.ShowDialog();
                }
                catch (UnauthorizedAccessException e1)
                {
                    SyncJobException sje = new SyncJobException(e1, TASK_REGISTER_ERROR);
                    sje.ShowException("Problem configuring the task");
                }
            }
            // Runs on both branches; if AddTask failed, theTask is still null and ReRegisterTask
            // swallows the resulting NullReferenceException.
            try
            {
                ReRegisterTask(ts, theTask);
            }
            catch (UnauthorizedAccessException e2)
            {
                CWriter.Write("Settings", "Unable to schedule for SYSTEM");
            }
        }

        private void cbTurnOn_Unchecked(object sender, RoutedEventArgs e)
        {
            bOpenSchedule.IsEnabled = false;
            TaskService ts = new TaskService();
            // With no task present, unchecking only disables the edit button.
            Task theTask = ts.FindTask(TASK_NAME, true);
            if (theTask != null)
            {
                theTask.Definition.Settings.Enabled = false;
                ReRegisterTask(ts, theTask);
            }
        }

        /// <summary>
        /// The checkbox handlers already changed the live task, so Cancel puts back the enabled
        /// state from the unchanged settings.
        /// </summary>
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            TaskService ts = new TaskService();
            Task theTask = ts.FindTask(TASK_NAME, true);
            if (theTask != null)
            {
                theTask.Definition.Settings.Enabled = _generalSettings.ScheduleEnabled;
                ReRegisterTask(ts, theTask);
            }
            this.Close();
        }

        private void setRoamingEnabled(bool enabled)
        {
            lConfigPath.IsEnabled = enabled;
            tbConfigPath.IsEnabled = enabled;
            bBrowse.IsEnabled = enabled;
        }

        private void cbEnableRoaming_Checked(object sender, RoutedEventArgs e)
        {
            setRoamingEnabled(true);
        }

        private void cbEnableRoaming_Unchecked(object sender, RoutedEventArgs e)
        {
            setRoamingEnabled(false);
        }

        /// <summary>
        /// Returns the same instance passed to the constructor; only OK changes it.
        /// </summary>
        public GeneralSettings ShowTheDialog()
        {
            this.ShowDialog();
            return _generalSettings;
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            _generalSettings.ScheduleEnabled = cbTurnOn.IsChecked.Value;
            _generalSettings.RoamingEnabled = cbEnableRoaming.IsChecked.Value;
            // Same normalisation as the command-line switch: backslashes, one trailing backslash
            // removed.
            string rpath = tbConfigPath.Text.Replace("/", "\\").Trim();
            if(rpath.Length>0 && rpath.Substring(rpath.Length-1, 1) ==  "\\")
                rpath = rpath.Substring(0, rpath.Length - 1);
            _generalSettings.RoamingPath = rpath;
            _generalSettings.ProxyUsername = tbProxyUsername.Text.Trim();
            _generalSettings.ProxyPassword = pbProxyPass.Password.Trim();
            // Text that is not a number leaves the days as they were.
            int days;
            // Parsed values of 0 or below are stored as they are, and the next PopulateDialog
            // shows them as the defaults.
            if (int.TryParse(tbPast.Text, out days)) _generalSettings.PastDays = days;
            if (int.TryParse(tbFuture.Text, out days)) _generalSettings.FutureDays = days;

            // The button's enabled state follows the schedule checkbox through its Checked and
            // Unchecked handlers.
            if (bOpenSchedule.IsEnabled)
            {
                UpdateTask(_generalSettings);
            }

            this.Close();
        }

        /// <summary>
        /// Replaces only the first action, so the task must already hold at least one; when the
        /// task is missing nothing happens.
        /// </summary>
        public static void UpdateTask(GeneralSettings gs)
        {
            TaskService ts = new TaskService();
            Task theTask = ts.FindTask(TASK_NAME, true);
            if (theTask != null)
            {
                TaskDefinition td = theTask.Definition;
                td.Actions[0] = new ExecAction(APP_EXE_NAME,
                        (gs.RoamingEnabled ?
                        "-rdp=\"" + gs.RoamingPath + "\"" : "") +
                        " -usr=" + gs.GwUsername, MainWindow.ApplicationPath());
                ReRegisterTask(ts, theTask);
            }
        }

        /// <summary>
        /// Sets the highest run level on every save, then persists the definition; permission
        /// errors and a null task are silently ignored.
        /// </summary>
        private static void ReRegisterTask(TaskService ts, Task theTask)
        {
            try
            {
                theTask.Definition.Principal.RunLevel = TaskRunLevel.Highest;
                theTask.RegisterChanges();
            }
            catch (UnauthorizedAccessException e)
            {
                
            }
            catch (NullReferenceException e)
            {

            }
            
        }

        private void bOpenSchedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TaskService ts = new TaskService();
                Task theTask = ts.FindTask(TASK_NAME, true);
                if (theTask != null)
                {
                    // An access error raised while the editor is open is wrapped and reported by
                    // the outer handler.
                    TaskEditDialog ted = new TaskEditDialog(theTask, true, true);

                    ted.AllowTransparency = true;
                    ted.AvailableTabs = AvailableTaskTabs.General | AvailableTaskTabs.Triggers | AvailableTaskTabs.Conditions | AvailableTaskTabs.Settings;

                    try
                    {
                        ted.ShowDialog();
                    }
                    catch (UnauthorizedAccessException e1)
                    {
                        throw new SyncJobException(e1, TASK_REGISTER_ERROR);
                    }
                }
            }
            catch (SyncJobException sje)
            {
                sje.ShowException("Error while setting up Scheduled Task");
            }
        }

        /// <summary>
        /// The folder picker starts at the current text, which is replaced only when the user
        /// confirms with OK.
        /// </summary>
        private void bBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbdlg = new System.Windows.Forms.FolderBrowserDialog();
            string curPath = tbConfigPath.Text.Trim();
            fbdlg.SelectedPath = curPath;
            System.Windows.Forms.DialogResult res = fbdlg.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                curPath = fbdlg.SelectedPath;
                tbConfigPath.Text = curPath;
            }
        }
    }
}
