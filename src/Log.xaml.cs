/*
 * Shows the log records from LogHandler in a C1 DataGrid and keeps them current. OnLoaded queues
 * the grid setup on the dispatcher and starts a single background thread that posts UpdateView to
 * the UI thread every 5 seconds. UpdateView inserts records not yet shown at the top and refreshes
 * the view, or reruns OnLoaded while nothing is loaded. The editing flag and a selection of two or
 * more rows pause these refreshes so an edit or selection is not disturbed. Deleting is open only
 * to a login user with AllowDelLog and removes records from the store and from mLogList.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using C1.WPF.DataGrid;
using SolmeRo.DB;
using SolmeRo.Log;

namespace SolmeRo
{
    /// <summary>
    /// Interaction logic for Log.xaml
    /// </summary>
    public partial class LogPage : Page
    {
        private int updateTimes;
        private MainWindow mWind;
        private LogInfo mLogItem = null;
        private LogHandler mLogHdler = null;
        /// <summary>
        /// The grid's ItemsSource; rows are added to or removed from this list, and view.Refresh
        /// then makes the grid show the change.
        /// </summary>
        private List<LogInfo> mLogList = null;
        private System.ComponentModel.ICollectionView view = null;
        /// <summary>
        /// Null means no poller is running, which lets OnLoaded start at most one.
        /// </summary>
        private Thread uiUpdateThd = null;
        /// <summary>
        /// True from the start of a cell edit until a left click or a delete; while true,
        /// UpdateView skips its refresh.
        /// </summary>
        private bool editing = false;
        public LogPage(MainWindow wind)
        {
            mWind = wind;
            InitializeComponent();
        }

        private int UpdateTimes
        {
            get
            {
                return updateTimes;
            }
            set
            {
                updateTimes = value;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Queued on the UI thread instead of run inline; UpdateView's call OnLoaded(null,
            // null) also reaches this setup.
            this.Dispatcher.BeginInvoke(new Action(() => {
                // The Count check stops repeated loads from adding a second Delete menu item.
                if (mWind.LoginUser.AllowDelLog && DataGridMenu.Items.Count == 0)
                {
                    MenuItem delMenu = new MenuItem();
                    delMenu.Header = Lang.GetDynamicString("strDelete");
                    delMenu.Style = null;
                    DataGridMenu.Items.Add(delMenu);
                }
                mLogHdler = new LogHandler();
                mLogList = mLogHdler.GetLogs();
                LogGrid.ItemsSource = mLogList;
                view = System.Windows.Data.CollectionViewSource.GetDefaultView(mLogList);
            }));


            if (uiUpdateThd == null)
            {
                // The thread only sleeps and posts; all list and grid access happens in UpdateView
                // on the dispatcher.
                uiUpdateThd = new Thread(() =>
                {
                    try
                    {
                        // The loop ends once the dispatcher has shut down; any exception,
                        // including the one raised by Abort in OnUnloaded, ends the thread without
                        // surfacing.
                        while (!this.Dispatcher.HasShutdownFinished)
                        {
                            Thread.Sleep(5000);
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(UpdateView));
                        }
                    }
                    catch
                    { }
                });
                // A background thread does not keep the process running at exit.
                uiUpdateThd.IsBackground = true;
                uiUpdateThd.Start();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The field is set back to null so the next OnLoaded starts a fresh poller.
            if (uiUpdateThd != null)
            {
                uiUpdateThd.DisableComObjectEagerCleanup();
                uiUpdateThd.Abort();
                uiUpdateThd = null;
            }
            // Detaches the grid from mLogList so the page holds no rows after it is unloaded.
            LogGrid.Rows.CollapseAll();
            LogGrid.Columns.Clear();
            LogGrid.ItemsSource = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The Delete key is always consumed, so the grid never acts on it; users without
            // AllowDelLog get no deletion.
            if (e.Key == Key.Delete)
            {
                if (!mWind.LoginUser.AllowDelLog)
                {
                    e.Handled = true;
                    return;
                }
                DeleteLogs(null, null);
                e.Handled = true;
            }
        }

        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // With Ctrl held the grid's own multi-select is left alone.
            if(System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl)) return;
            //方法1：检测是否选中数据行
            C1.WPF.DataGrid.DataGridCell cell = LogGrid.GetCellFromFrameworkElement(e.OriginalSource as FrameworkElement);
            // Clicks that do not resolve to a cell leave the selection unchanged.
            if (cell != null)
            {
                LogInfo log = cell.Row.DataItem as LogInfo;
                //检测是否已有记录被选中
                foreach (LogInfo selected in LogGrid.SelectedItems)
                {
                    //label:如果已选中则不再进行重复选择操作
                    if (selected.Id == log.Id) return;
                }
                // Otherwise the clicked row becomes the only selected row.
                LogGrid.Selection.Clear();
                LogGrid.Selection.Add(cell.Row, cell.Row);
                LogGrid.SelectedIndex = cell.Row.Index;
            }
        }

        private void DeleteLogs(object sender, RoutedEventArgs e)
        {
            // Open edits are closed and the editing flag cleared before deleting, so UpdateView
            // can resume afterwards.
            LogGrid.EndEdit(false);
            LogGrid.EndEditRow(true);
            LogGrid.EndNewRow(true);
            editing = false;
            if (LogGrid.SelectedItems.Length > 0)
            {
                if(UMessageBox.show(Lang.GetDynamicString("strWarning"), Lang.GetDynamicString("strDeleteCheck"), Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), true))
                {
                // Records are deleted in the store first, then each selected row leaves mLogList,
                // and the view is refreshed to match.
                mLogHdler.DelLogs(LogGrid.SelectedItems);
                foreach (LogInfo f in LogGrid.SelectedItems)
                {
                    mLogList.Remove(f);
                }
                view.Refresh();
              }
            }
        }

        private void UpdateLog(object sender, DataGridCellEventArgs e)
        {
            // Saves the row captured by OnEditBeginning; mLogItem stays null until an edit has
            // begun.
            if (mLogItem != null) mLogHdler.UpdateLog(mLogItem);
        }
        private void UpdateView()
        {
            // Reruns OnLoaded while the list is empty or not loaded, which refetches on every
            // tick; the poller check there prevents a second thread.
            if (mLogList == null || mLogList.Count == 0 || mLogHdler == null)
            {
                //region3:刷新前查看是否需要初始化
                OnLoaded(null, null);
            }
            else
            {
                // Skips the refresh during an edit or when two or more rows are selected, so that
                // selection is not lost.
                if (editing || LogGrid.SelectedItems.Length >= 2) return;
                List<LogInfo> fetched = mLogHdler.GetLogs();
                if (fetched != null && fetched.Count > 0 && mLogList != null)
                {
                    // Oldest first, so that rows inserted one by one at the top end newest first.
                    fetched.Reverse();
                    // If GetLogs returns ids 5, 4, 3 and 3 is already shown, the reversed order is
                    // 3, 4, 5: 3 is skipped, 4 goes to index 0, then 5 goes above it, giving 5, 4,
                    // 3 at the top.
                    foreach (LogInfo newLog in fetched)
                    {
                        bool bExist = false;
                        foreach (LogInfo shownLog in mLogList)
                        {
                            if (newLog.Id == shownLog.Id)
                            {
                                bExist = true;
                                break;
                            }
                        }
                        if (bExist == false) mLogList.Insert(0, newLog);
                    }
                    if (view != null)
                    {
                        // A failure during the refresh is swallowed, so one bad tick does not stop
                        // later ones.
                        try
                        {
                            fetched.Clear();
                            view.Refresh();
                        }
                        catch
                        {
                        }
                    }
                    if(UpdateTimes == 6)
                    {
                        UpdateTimes = 0;                                               
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A left click ends any open edit and lets the timed refresh run again.
            editing = false;
            LogGrid.EndEditRow(true);
            LogGrid.EndEdit();
        }

        private void OnEditBeginning(object sender, C1.WPF.DataGrid.DataGridBeginningEditEventArgs e)
        {
            // Pauses refreshing and records the row being edited for UpdateLog to save.
            editing = true;
            mLogItem = LogGrid.SelectedItem as LogInfo;
        }
    }
}
