// Stand-in for the Task Scheduler editor dialogs (TaskSchedulerWizard, TaskEditDialog), which no
// registry here serves and whose host, Windows' Task Scheduler, is not on this machine: plain
// WinForms forms with only the members that ObveVia's SettingsDialog calls. Each shows the task
// it was given; the task itself is registered by the real TaskScheduler package.
using System;
using System.Windows.Forms;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum AvailableTaskTabs
    {
        General = 1,
        Triggers = 2,
        Actions = 4,
        Conditions = 8,
        Settings = 16,
        History = 32
    }

    public class TaskSchedulerWizard : Form
    {
        [Flags]
        public enum AvailableWizardPages
        {
        }

        public TaskSchedulerWizard(Task task, bool registerOnFinish)
        {
            Text = task.Name;
            Controls.Add(new Label { Text = task.Definition.Actions.ToString(), Dock = DockStyle.Fill });
        }

        public AvailableWizardPages AvailablePages { get; set; }
    }

    public class TaskEditDialog : Form
    {
        public TaskEditDialog(Task task, bool editable, bool registerOnAccept)
        {
            Text = task.Name;
            Controls.Add(new Label { Text = task.Definition.Actions.ToString(), Dock = DockStyle.Fill });
        }

        public AvailableTaskTabs AvailableTabs { get; set; }
    }
}
