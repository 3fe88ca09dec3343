/*
 * Runs an update job behind a small dialog: once the window is shown it builds an UpdateTask bound
 * to the window handle and runs execute() on a pool thread. Progress reports update the label and
 * bar, and the cancel button raises the task's userCanceled flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GoSignUpdater
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateForm());
        }
    }

    /// <summary>
    /// Shows the status of the update and runs it off the UI thread, since execute() blocks on
    /// the setup and on downloads. Closing the form when it ends ends the program.
    /// </summary>
    class UpdateForm : Form
    {
        private Label statusLabel = new Label();
        private ProgressBar progressBar = new ProgressBar();
        private Button cancelButton = new Button();
        private UpdateTask task;

        public UpdateForm()
        {
            Text = "Aggiornamento GoSign Desktop";
            ClientSize = new System.Drawing.Size(420, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            statusLabel.SetBounds(12, 12, 396, 36);
            progressBar.SetBounds(12, 52, 396, 20);
            cancelButton.SetBounds(318, 84, 90, 26);
            cancelButton.Text = "Annulla";
            cancelButton.Click += (s, e) => task.userCanceled = true;
            Controls.AddRange(new Control[] { statusLabel, progressBar, cancelButton });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Progress is built here on the UI thread, so its callback runs there and may touch
            // the controls; status.progress must stay in the bar's default 0 to 100 range, or
            // setting Value throws.
            task = new UpdateTask(Handle, new Progress<UpdateTaskStatus>(status =>
            {
                statusLabel.Text = status.msg;
                progressBar.Value = status.progress;
            }));
            // ContinueWith runs whether execute() finished or threw, so the dialog closes either
            // way.
            Task.Run(() => task.execute()).ContinueWith(t => Close(), TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
