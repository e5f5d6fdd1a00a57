/*
 * Shows the managed devices in a C1 grid grouped by model and keeps them current. OnLoaded turns
 * the "Devices" table from DeviceHandler into Device objects, binds them and starts a 5-second
 * timer whose ticks run updateDevices on the UI thread to merge changed devices by MAC. Context
 * menu items, added according to the login user's permissions, are dispatched by header text to
 * batch actions that work on the grid's selected rows, and most of them write one log entry per
 * device through LogHandler. Grid edit events keep a copy of the row when editing begins and save
 * the row on commit if it changed; the editing flag decides what the Delete key does.
 */
namespace SolmeRo
{
    using SolmeRo.DB;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Data;
    using System.Windows.Threading;
    using System.Threading;
    using System.IO;
    using NPOI.SS.UserModel;
    using NPOI.HSSF.UserModel;

    using C1.WPF.DataGrid;

    /// <summary>
    /// devices.xaml 的交互逻辑
    /// </summary>
    public partial class DevicesPage : Page
    {
        /// <summary>
        /// Parent window; it supplies LoginUser for permission checks and log operator names, and
        /// its cursor shows loading.
        /// </summary>
        private MainWindow mWind = null;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so its handler must marshal to the
        /// Dispatcher before touching the grid or devList.
        /// </summary>
        private System.Timers.Timer uiUpdateTimer = null;
        /// <summary>
        /// Default view over devList; it carries the Model grouping and is refreshed after devList
        /// is changed in place.
        /// </summary>
        private ICollectionView view = null;
        private DeviceHandler devHandler = null;
        /// <summary>
        /// Bound as the grid's ItemsSource. List&lt;T&gt; raises no collection-change
        /// notifications, so code that adds or removes entries calls view.Refresh() afterward.
        /// </summary>
        private ICollection<Device> devList = null;
        /// <summary>
        /// While true, the Delete key edits cell text instead of deleting rows; cleared when a menu
        /// action ends the edit or the row is committed.
        /// </summary>
        private bool editing = false;    //正在编辑表格标志

        /// <summary>
        /// Counts only ticks that actually brought changes; at 6 it is reset and a forced GC runs.
        /// </summary>
        private int updateTimes = 0;    //5s更新数据

        /// <summary>
        /// Copy taken when a row edit begins; at commit its ToString() is compared with mCurDevice
        /// to decide whether to save.
        /// </summary>
        private Device mOldDevice = null;    //拉模式下编辑的设备，供修改完成后校验用
        /// <summary>
        /// The bound object itself, which the grid edits in place.
        /// </summary>
        private Device mCurDevice = null;    //当前拉模式下编辑的设备

        /// <summary>
        /// The context menu is built once here from the login user's permissions, so changes to
        /// those permissions later do not rebuild it.
        /// </summary>
        public DevicesPage(MainWindow parentWindow)
        {
            mWind = parentWindow;

            // The wait cursor set here is reset to Arrow at the end of OnLoaded.
            mWind.Cursor = System.Windows.Input.Cursors.Wait;

            InitializeComponent();
            InitContextMenu(mWind.LoginUser);
        }

        /// <summary>
        /// Runs on Loaded and is also called with null arguments by the Refresh menu item and by
        /// updateDevices when the list is empty; each call rebuilds devList, the view grouping and
        /// the timer. The data load is queued on the Dispatcher, while the timer start and cursor
        /// reset below run right away, before the load.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            devHandler = DeviceHandler.GetInstance();

            this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    DataSet dsDev = devHandler.GetDeviceDataSet();

                    // Deferred LINQ query; the Parse calls run only when it is enumerated into the
                    // new list.
                    var devs = from row in dsDev.Tables["Devices"].AsEnumerable()
                                   select new Device()
                                   {
                                       // Parse throws if id, online, route_port or chk_times
                                       // is empty or malformed, which aborts the whole load.
                                       Id = Int32.Parse(row["id"].ToString()),
                                       Model = row["model"].ToString(),
                                       Mac = row["mac"].ToString(),
                                       RegStateSrv1 = row["reg_state_srv1"].ToString(),
                                       RegStateSrv2 = row["reg_state_srv2"].ToString(),
                                       Ip = row["ip"].ToString(),
                                       Version = row["version"].ToString(),
                                       Sip = row["sip"].ToString(),
                                       Name = row["name"].ToString(),
                                       Alias = row["alias"].ToString(),
                                       Hotel = row["hotel"].ToString(),
                                       Floor = row["floor"].ToString(),
                                       Room = row["room"].ToString(),
                                       ChkTimes = Int32.Parse(row["chk_times"].ToString()),
                                       Account = row["account"].ToString(),
                                       Pin = row["pin"].ToString(),
                                       Vendor = row["vendor"].ToString(),
                                       Online = Boolean.Parse(row["online"].ToString()),
                                       CreateTime = row["create_time"].ToString(),
                                       RouteIp = row["route_ip"].ToString(),
                                       RoutePort = Int32.Parse(row["route_port"].ToString()),
                                   };

                    dsDev.Dispose();
                    // Enumerating here builds a fresh list, replacing any list from an earlier
                    // load.
                    devList = new List<Device>(devs);

                    this.DevicesGrid.ItemsSource = devList;

                    view = CollectionViewSource.GetDefaultView(devList);
                    if (view != null)
                    {
                        // Clearing first keeps repeated loads from stacking a second Model
                        // grouping.
                        view.GroupDescriptions.Clear();
                        view.GroupDescriptions.Add(new PropertyGroupDescription("Model"));
                    }

                    // Each (re)load recomputes the version match and calls GetConfig once per
                    // device.
                    foreach (Device dev in devList)
                    {
                        dev.VerMatch = DeviceUtils.VerCmp(dev);
                        dev.GetConfig();
                    }
                }));

                // Disposing the previous timer keeps a single timer running across repeated
                // OnLoaded calls.
                if (uiUpdateTimer != null)
                {
                    uiUpdateTimer.Stop();
                    uiUpdateTimer.Dispose();
                }

                uiUpdateTimer = new System.Timers.Timer();
                uiUpdateTimer.Interval = 5000;
                // Elapsed fires on a pool thread, so the update is queued onto the UI Dispatcher.
                uiUpdateTimer.Elapsed += (o, args) =>
                {
                    this.Dispatcher.BeginInvoke((Action)(() => {
                        updateDevices();
                    }));
                };

                uiUpdateTimer.Start();

                mWind.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Stops the timer, unbinds the grid and empties the list; ticks already queued then return
        /// early through the IsLoaded check in updateDevices.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (uiUpdateTimer != null)
            {
                uiUpdateTimer.Stop();
                uiUpdateTimer.Dispose();
            }

            DevicesGrid.Columns.Clear();
            DevicesGrid.ItemsSource = null;
            if (devList != null)
                devList.Clear();

            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Items carry only a header; HdlMenuEvent identifies the action by comparing that header
        /// with localized strings.
        /// </summary>
        private void AddMenuItem(String header)
        {
            MenuItem item = new MenuItem();
            item.Header = header;
            item.Style = null;
            DataGridMenu.Items.Add(item);
        }

        /// <summary>
        /// 初始化上下文菜单权限
        /// </summary>
        /// <param name="user"></param>
        private void InitContextMenu(User user)
        {
            if(user.AllowUpgrade)
                AddMenuItem(Lang.GetDynamicString("strUpgrade"));
            if (user.AllowProvision)
                AddMenuItem(Lang.GetDynamicString("strProvision"));
            if (user.AllowReprovision) 
                AddMenuItem(Lang.GetDynamicString("strReprovision"));
            if (user.AllowReboot)
                AddMenuItem(Lang.GetDynamicString("strReboot"));
            if (user.AllowSync)
                AddMenuItem(Lang.GetDynamicString("strSync"));
            if (user.AllowDelDev)
                AddMenuItem(Lang.GetDynamicString("strDelete"));
            AddMenuItem(Lang.GetDynamicString("strRefresh"));
        }

        /// <summary>
        /// 上下文菜单事件处理入口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HdlMenuEvent(object sender, RoutedEventArgs e)
        {
            DevicesGrid.EndEdit(false);
            DevicesGrid.EndEditRow(true);
            editing = false; 

            MenuItem menu = (MenuItem)e.OriginalSource;

            if (menu.Header.Equals(Lang.GetDynamicString("strRefresh")))
                this.Dispatcher.BeginInvoke((Action)(() => 
                {
                    OnLoaded(null, null);
                }));
            else if (menu.Header.Equals(Lang.GetDynamicString("strUpgrade")))
                upgradeDevices();
            else if (menu.Header.Equals(Lang.GetDynamicString("strProvision")))
                configDevices();
            else if (menu.Header.Equals(Lang.GetDynamicString("strSync")))
                syncDevices();
            else if (menu.Header.Equals(Lang.GetDynamicString("strReprovision")))
                reprovisionDevices();
            else if(menu.Header.Equals(Lang.GetDynamicString("strDelete")))
                deleteDevices();
            else if (menu.Header.Equals(Lang.GetDynamicString("strReboot")))
                rebootDevices();
        }

        /// <summary>
        /// Runs on the UI thread for each timer tick. A null or empty list or a missing handler
        /// triggers a full reload instead of a merge. Otherwise devices returned by
        /// GetAllChangedDevices are matched to existing entries by MAC, and only the fields shown
        /// in the grid are copied, and only when DeviceUIChange reports a difference.
        /// </summary>
        private void updateDevices()
        {
            // A tick queued before the page unloaded does nothing.
            if (!IsLoaded)
                return;
            if (devList == null || devList.Count == 0 || devHandler == null)
            {
                OnLoaded(null, null);
                return;
            }

            // On such ticks the changed set is not fetched at all.
            if (DevicesGrid.SelectedItems.Length >= 2)  //>2行被选中，暂时更新界面，否则界面会一直选中取消选中
                return;

            ICollection<Device> newDevList = devHandler.GetAllChangedDevices();

            if (newDevList == null || newDevList.Count == 0)
                return;

            // Incremented only when there were changes, so six increments take at least 30 seconds
            // of 5-second ticks.
            updateTimes++;

            foreach (Device d in newDevList)
            {
                bool exist = false;
                foreach (Device od in devList)
                {
                    // MAC is the match key, and the first match ends the inner search.
                    if (d.Mac == od.Mac)
                    {
                        if (DeviceUtils.DeviceUIChange(od, d))
                        {
                            od.Ip = d.Ip;
                            od.Name = d.Name;
                            od.Alias = d.Alias;
                            od.Version = d.Version;
                            // VerMatch is computed from the incoming device, whose version is the
                            // one copied.
                            od.VerMatch = DeviceUtils.VerCmp(d);
                            od.Online = d.Online;
                            od.Sip = d.Sip;
                            od.RegStateSrv1 = d.RegStateSrv1;
                            od.RegStateSrv2 = d.RegStateSrv2;
                        }

                        exist = true;
                        break;
                    }
                }
                if (!exist)  //不存在，modify机制出问题了，暂且先得不到完整数据，先添加进去
                {
                    // An unknown MAC is appended and its config requested; it appears after the
                    // view.Refresh() below.
                    devList.Add(d);
                    d.GetConfig();
                }
            }

            if (view != null)
            {
                try
                {
                    // Changes are cleared only when a view exists; any exception from clearing or
                    // refreshing is discarded and the tick ends normally.
                    devHandler.clearChangedDevices(newDevList);
                    view.Refresh();
                }
                catch
                { 
                    
                }
            }

            // Example: after the sixth tick that brought changes, the counter goes back to 0 and a
            // full collection with finalizers runs.
            if (updateTimes == 6)
            {
                updateTimes = 0;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }

            newDevList.Clear();
        }

        /// <summary>
        /// batch upgrade
        /// </summary>
        private void upgradeDevices()
        {
            if (DevicesGrid.SelectedItems.Length == 0)
                return;

            if (!SolmeRo.NORVEVO.NetworkUtil.NetworkIsAvailable())
            {
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strNetworkNotReady"), Lang.GetDynamicString("strOk"));
                return;
            }

            Microsoft.Win32.OpenFileDialog upgradeFile = new Microsoft.Win32.OpenFileDialog();
            upgradeFile.Filter = "Image Files|*.z|Config Files|*.txt;*.xml|All Files|*.*";

            // ShowDialog returns bool?; Value is true only when a file was chosen.
            if (upgradeFile.ShowDialog().Value)
            {
                String path = upgradeFile.FileName;
                // Text after the last backslash, e.g. C:\fw\a.z gives a.z; with no backslash,
                // LastIndexOf returns -1 and the whole path is kept.
                String fileName = path.Substring(path.LastIndexOf("\\") + 1);
                String question = fileName + ", " + Lang.GetDynamicString("strCorrect").ToLower();

                if (UMessageBox.show(Lang.GetDynamicString("strFileIs"), question, Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), true))
                {
                    List<SolmeRo.Log.LogInfo> logList = new List<Log.LogInfo>();

                    foreach (Device d in DevicesGrid.SelectedItems)
                    {
                        // Same file name as fileName above, recomputed for each device's log text.
                        String[] parts = path.Split(new char[] { '\\' });   //修复windows路径统一问题
                        SolmeRo.Log.LogInfo log = new SolmeRo.Log.LogInfo();
                        log.Operater = mWind.LoginUser.Username;
                        log.Action = "Upgrade Device:" + d.Model + "," + d.Mac + ";Target File:" + parts[parts.Length - 1];
                        logList.Add(log);

                        d.Upgrade(path);
                    }

                    LogHandler logHandler = new LogHandler();
                    logHandler.AddLogs(logList);
                }
            }
        }

        /// <summary>
        /// Delete current selected devices from database.
        /// </summary>
        private void deleteDevices()
        {
            if (DevicesGrid.SelectedItems.Length == 0)
                return;

            if (UMessageBox.show(Lang.GetDynamicString("strWarning"), Lang.GetDynamicString("strDeleteCheck"), Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), true))
            {
                devHandler.Delete(DevicesGrid.SelectedItems);

                List<SolmeRo.Log.LogInfo> logList = new List<Log.LogInfo>();

                // SelectedItems is an array (it has Length), so removing entries from devList
                // inside this loop does not disturb the iteration.
                foreach (Device d in DevicesGrid.SelectedItems)
                {
                    Log.LogInfo log = new Log.LogInfo();
                    log.Operater = mWind.LoginUser.Username;
                    log.Action = "Delete Device:" + d.Model + "," + d.Mac;
                    logList.Add(log);

                    devList.Remove(d);
                }

                view.Refresh();
                
                LogHandler logHandler = new LogHandler();
                logHandler.AddLogs(logList);
            }
        }

        /// <summary>
        /// reboot all selected devices
        /// </summary>
        private void rebootDevices()
        {
            if (DevicesGrid.SelectedItems.Length == 0)
                return;

            if (!SolmeRo.NORVEVO.NetworkUtil.NetworkIsAvailable())
            {
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strNetworkNotReady"), Lang.GetDynamicString("strOk"));
                return;
            }

            if (UMessageBox.show(Lang.GetDynamicString("strWarning"), Lang.GetDynamicString("strRebootNow"), Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
            {
                List<SolmeRo.Log.LogInfo> logList = new List<Log.LogInfo>();

                foreach (Device d in DevicesGrid.SelectedItems)
                {
                    SolmeRo.Log.LogInfo log = new SolmeRo.Log.LogInfo();
                    log.Operater = mWind.LoginUser.Username;
                    log.Action = "Reboot Device:" + d.Model + "," + d.Mac;
                    logList.Add(log);

                    d.Reboot();
                }

                LogHandler logHandler = new LogHandler();
                logHandler.AddLogs(logList);
            }
        }

        /// <summary>
        /// batch config
        /// </summary>
        private void configDevices()
        {
            if (DevicesGrid.SelectedItems.Length == 0)
                return;

            if (!SolmeRo.NORVEVO.NetworkUtil.NetworkIsAvailable())
            {
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strNetworkNotReady"), Lang.GetDynamicString("strOk"));
                return;
            }

            List<SolmeRo.Config.Account> accList = new List<SolmeRo.Config.Account>();
            this.Cursor = System.Windows.Input.Cursors.Wait;
            foreach (Device d in DevicesGrid.SelectedItems)
            {
                SolmeRo.Config.Account account = new SolmeRo.Config.Account(d);                
                // Name is used as the display name here, not the console name.
                account.DisplayName = d.Name;   //姓名和console名不一样，以Name为主，界面不要只配置console name
                account.SipAccount = d.Sip;
                accList.Add(account);
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;

            ConfigWindow configWindow = new ConfigWindow();
            configWindow.AccountList = accList;
            configWindow.DirConfigFiles = "configFiles";
            configWindow.SysConfigPath = "_sys/sysCfg.xml";

            ProvisionSelectionItems items = new ProvisionSelectionItems(configWindow);
            items.GoBackEnable = false;
            if (configWindow.ShowWindow(items))
            {
                // This local list hides the page's devList field and holds only the provisioned
                // devices.
                List<Device> devList = new List<Device>();

                List<SolmeRo.Log.LogInfo> logList = new List<Log.LogInfo>();

                foreach(SolmeRo.Config.Account acc in accList)
                {
                    Device dev = acc.Dev;

                    SolmeRo.Log.LogInfo log = new SolmeRo.Log.LogInfo();
                    log.Operater = mWind.LoginUser.Username;
                    log.Action = "Provision Device " + dev.Mac + 
                        " sip:" + acc.SipAccount +
                        " displayName:" + acc.DisplayName;
                    logList.Add(log);

                    dev.Name = acc.DisplayName;
                    // Alias is filled only when it is empty, so an existing alias survives
                    // provisioning.
                    if (dev.Alias.Length == 0)  //无备注场景
                        dev.Alias = acc.DisplayName;
                    dev.Sip = acc.SipAccount;
                    dev.UploadConfig(dev.ConfigPath);
                    devList.Add(dev); 
                }

                LogHandler logHandler = new LogHandler();
                logHandler.AddLogs(logList);

                // Saved to the database once, after every upload has been started.
                devHandler.UpdateDevices(devList);
            }
        }

        /// <summary>
        /// sync config from a new Phone
        /// </summary>
        private void syncDevices()
        {
            if (DevicesGrid.SelectedItems.Length == 0)
                return;

            if (!SolmeRo.NORVEVO.NetworkUtil.NetworkIsAvailable())
            {
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strNetworkNotReady"), Lang.GetDynamicString("strOk"));
                return;
            }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                foreach (Device d in DevicesGrid.SelectedItems)
                {
                    d.GetConfig();
                }
            }));
        }

        /// <summary>
        /// save config and then reboot
        /// </summary>
        private void reprovisionDevices()
        {
            if (DevicesGrid.SelectedItems.Length == 0)
                return;

            if (UMessageBox.show(Lang.GetDynamicString("strWarning"), Lang.GetDynamicString("strReprovision") + "?", Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), true))
            {
                String err = null;
                foreach (Device d in DevicesGrid.SelectedItems)
                {
                    try
                    {
                        d.ResetConfig();
                    }
                    catch (Exception e)
                    {
                        // Concatenating onto a null string treats it as empty; two failures give
                        // two indented lines, each ending in a newline.
                        err += "    " + e.Message + "\n";
                    }
                }

                // A dialog appears only if at least one device failed, listing all the messages.
                if (err != null && err.Length > 0)
                {
                    UMessageBox.show(Lang.GetDynamicString("strFileNotFound"), err, Lang.GetDynamicString("strOk"));
                }
            }
        }

        //for配置界面表格编辑
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!mWind.LoginUser.AllowGridEdit)
            {
                e.Handled = true;
                return;
            }

            // Delete outside a cell edit removes rows, or does nothing without AllowDelDev; either
            // way it is handled, so the grid never processes it itself.
            if (e.Key == Key.Delete && (!editing))
            {
                if (!mWind.LoginUser.AllowDelDev)
                {
                    e.Handled = true;
                }
                else
                {
                    deleteDevices();
                    e.Handled = true;
                }
                return;
            }
        }

        /// <summary>
        /// Without AllowGridEdit the edit is cancelled; otherwise the grid's SelectedItem is taken
        /// as the row being edited.
        /// </summary>
        private void OnBeginningEdit(object sender, C1.WPF.DataGrid.DataGridBeginningEditEventArgs e)
        {
            //没有权限，编辑事件取消
            if (!mWind.LoginUser.AllowGridEdit)
                e.Cancel = true;
            else
            {
                Device curDev = (Device)DevicesGrid.SelectedItem;
                mCurDevice = curDev;  //拉模式下编辑的设备，单击调用完成后校验用
                // The copy keeps the values from before the edit for comparison at commit.
                mOldDevice = curDev.Clone();

                editing = true;
            }
        }

        //for配置界面表格行修改后保存
        private void OnCommittedRowEdit(object sender, C1.WPF.DataGrid.DataGridCellEventArgs e)
        {
            // A change is detected only if it alters Device.ToString() output; otherwise nothing
            // is saved.
            editing = false;
            //未对设备进行修改
            if (mOldDevice.ToString().Equals(mCurDevice.ToString()))
                return;

            devHandler.UpdateDevice(mCurDevice);  //new value after editing
        }

        /// <summary>
        /// 右键需要强制选中单行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            //多选模式优先判断
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                return;

            C1.WPF.DataGrid.DataGridCell cell = this.DevicesGrid.GetCellFromFrameworkElement((FrameworkElement)e.OriginalSource);

            if (cell != null)
            {
                // Clicking a row that is already selected keeps the current multi-selection for
                // the menu.
                if (this.DevicesGrid.Selection.SelectedRows.Contains(cell.Row))
                    return;

                // Any other click makes the clicked row the only selected one.
                this.DevicesGrid.Selection.Clear();
                this.DevicesGrid.Selection.Add(cell.Row, cell.Row);
                this.DevicesGrid.SelectedIndex = cell.Row.Index;
            }
        }

        /// <summary>
        /// A left click anywhere closes the current cell edit and ends the row edit, which raises
        /// the commit handler when the row is committed.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DevicesGrid.EndEdit(false);
            DevicesGrid.EndEditRow(true);
        }

    }
}
