/*
 * Runs a caller's BackgroundWorker behind a modal progress window and reports whether the work
 * succeeded. show turns on progress reporting and cancellation, subscribes the window's handlers
 * and blocks in ShowDialog. The Loaded handler starts the worker with this window as its argument.
 * Progress reports move the bar and replace the message text. Completion records success and
 * closes the window, and Cancel asks the worker to stop and closes at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace SolmeRo.BGWorkerWindow
{
    /// <summary>
    /// BGWorker.xaml 的交互逻辑
    /// </summary>
    public partial class BGWorker : MahApps.Metro.Controls.MetroWindow
    {
        private bool mResult = false;
        private BackgroundWorker mBgWorker = null;

        private BGWorker()
        {
            InitializeComponent();
        }

        public static bool show(string title, string msg, BackgroundWorker worker)
        {
            // A null worker returns false without showing any window.
            if (worker == null)
            {
                return false;
            }

            BGWorker mw = new BGWorker();

            mw.mBgWorker = worker;
            mw.mBgWorker.WorkerReportsProgress = true;
            mw.mBgWorker.WorkerSupportsCancellation = true;
            mw.mBgWorker.ProgressChanged += new ProgressChangedEventHandler(mw.UpdateProgress);
            mw.mBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mw.CompletedWork);

            mw.Title = title;
            mw.lblMsg.Text = msg;

            // ShowDialog blocks until the window closes, so mResult has been set or left false by
            // then.
            mw.ShowDialog();

            return mw.mResult;
        }

        private void CompletedWork(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && e.Cancelled == false)
            {
                // mResult becomes true only when the work finished with no error and was not
                // cancelled.
                mResult = true;
            }
            // Failed or cancelled work closes the window as well, unless Cancel already closed
            // it, and show returns false.
            if (this.IsVisible)
                this.Close();
        }

        private void UpdateProgress(object sender, ProgressChangedEventArgs e)
        {
            int progress = e.ProgressPercentage;
            progressBar.Value = progress;
            // Every ReportProgress call needs a non-null user state, because its text becomes the
            // message.
            lblMsg.Text = e.UserState.ToString();
        }


        #region action 
        private void MainWind_Loaded(object sender, RoutedEventArgs e)
        {
            // The worker's DoWork receives this window as its argument.
            mBgWorker.RunWorkerAsync(this);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            mBgWorker.CancelAsync();
            this.Close();
        }

        #endregion

    }
}
