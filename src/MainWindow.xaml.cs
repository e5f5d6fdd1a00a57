/*
 * Main window of the device manager. The constructor reads the UI language from the system config
 * before the XAML is built. Loading logs the login, selects the first tab and starts the SIP, HTTP
 * and syslog services on a background worker. Each tab selection builds a fresh page in the
 * workSpace frame, picked by comparing the tab header with localized strings. Closing is refused
 * while an HTTP or CURL transfer is in progress, and Exit logs the logout and tears the services
 * down.
 */
using SolmeRo.Config;
using SolmeRo.CURL;
using SolmeRo.DB;
using SolmeRo.NORVEVO;
using SolmeRo.HttpSrv;
using SolmeRo.Log;
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolmeRo
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Read at construction and rewritten by LangSelect; the language sits under
        /// Common/SysLanguage.
        /// </summary>
        private const string SYS_CFG_FILE = "_sys/sysCfg.xml";

        private User mLoginUser = null;

        /// <summary>
        /// Code of the language in effect, compared with a flag image's Tag so that choosing the
        /// current language does nothing.
        /// </summary>
        private string mSysLang = null;
        private CfgXmlUtils mSysCfgUtils = null;

        public MainWindow()
        {
            LanguageInit();

            InitializeComponent();
        }

        private void LanguageInit()
        {
            try
            {
                // Any failure falls back to en-US, including a missing node whose Value access
                // throws. In that case mSysCfgUtils can stay null, and LangSelect does not rely on
                // it because it builds a new one.
                mSysCfgUtils = new CfgXmlUtils(SYS_CFG_FILE);
                mSysLang = mSysCfgUtils.GetXmlNode("Common/SysLanguage").Value;
            }
            catch 
            {
                mSysLang = "en-US";
            }
        }

        /// <summary>
        /// Must be set before the window loads, because OnLoaded calls AddLog, which dereferences
        /// LoginUser.Username.
        /// </summary>
        public User LoginUser
        {
            get { return mLoginUser; }
            set { mLoginUser = value; }
        }

        private void TabSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl ctrl = (TabControl)sender;
            TabItem item = (TabItem)ctrl.SelectedItem;
            
            // LangSelect calls this with null event args, so only the sender's current selection
            // is used. A header that matches none of the five strings only changes the title.
            if (item != null && item.Header != null)
            {
                this.Title = Lang.GetDynamicString("strDeviceManagerRunning") + item.Header;
                // Each selection creates a new page instance, and dropping the previous journal
                // entry stops the back history from growing with every tab switch.
                workSpace.NavigationService.RemoveBackEntry();
                if (item.Header.Equals(Lang.GetDynamicString("strDiscovery")))
                {
                    // Index 1 is the tab a successful discovery jumps to, and the logged-in user
                    // decides whether the button is enabled.
                    workSpace.NavigationService.Navigate(new DiscoveryPage(managerTbl, 1, LoginUser));
                }
                else if (item.Header.Equals(Lang.GetDynamicString("strDevices")))
                {
                    workSpace.NavigationService.Navigate(new DevicesPage(this));
                }
                else if (item.Header.Equals(Lang.GetDynamicString("strSetting")))
                {
                    workSpace.NavigationService.Navigate(new SettingPage(this));
                }
                else if (item.Header.Equals(Lang.GetDynamicString("strConfig")))
                {
                    workSpace.NavigationService.Navigate(new ConfigPage(this));
                }
                else if (item.Header.Equals(Lang.GetDynamicString("strLog")))
                {
                    workSpace.NavigationService.Navigate(new LogPage(this));
                }
               
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            AddLog("Login");

            // Selecting index 0 raises TabSelectedChanged when it changes the selection, which
            // loads the first page.
            this.managerTbl.SelectedIndex = 0;

            //initialize step-by-step to avoid access denied issue (win10)
            BackgroundWorker worker = new BackgroundWorker();
            // Runs on a worker thread, so the SIP setup error is shown through the Dispatcher on
            // the UI thread. HTTP and syslog setup still run after SIP fails. Their exceptions are
            // not caught here, and no RunWorkerCompleted handler is attached.
            worker.DoWork += (object obj, DoWorkEventArgs args) =>
            {
                try
                {
                    SIPHandler.GetInstance().Setup();
                }
                catch (Exception x)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        UMessageBox.show(x.Message);
                    }));
                }

                HttpSrvCtrl.GetInstance().Setup();
                SyslogServer.GetInstance().Setup();
            };
            worker.RunWorkerAsync();
        }

        private void PreviewClick(object sender, KeyEventArgs e)
        {
            // Marking Left and Right as handled keeps the tab control from changing tabs by arrow
            // key.
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                e.Handled = true;
            }
        }

        private void OnTabControlMouseEnter(object sender, MouseEventArgs e)
        {
            this.managerTbl.Focus();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the window open until both Processing flags are clear.
            if (HttpSrvCtrl.GetInstance().Processing || CURLHelper.GetInstance().Processing)
            {
                UMessageBox.show(Lang.GetDynamicString("strWarning"), Lang.GetDynamicString("strDoNotClose"), Lang.GetDynamicString("strOk"));
                e.Cancel = true;
            }
        }

        private void Exit(object sender, EventArgs e)
        {
            // The logout is logged before teardown, while the services are still up.
            AddLog("Logout");

            SIPHandler.GetInstance().Teardown();
            HttpSrvCtrl.GetInstance().Teardown();
            SyslogServer.GetInstance().Teardown();
        }

        private void OnImageMouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void LangSelect(object sender, MouseButtonEventArgs e)
        {
            // The image's Tag must hold a language code string, or the cast throws.
            Image imageCtl = (Image)sender;
            String selectLang = (String)imageCtl.Tag;

            if(mSysLang.Equals(selectLang)) return;

            // The choice is saved before the resources are reloaded, so it persists across
            // restarts. The file is read afresh, so settings saved since login are kept.
            mSysCfgUtils = new CfgXmlUtils(SYS_CFG_FILE);
            mSysCfgUtils.ModifyNodeValue("Common/SysLanguage", selectLang);
            mSysCfgUtils.Save();
            mSysLang = selectLang;
            // Resources are reloaded only after the config is saved and mSysLang is updated.
            Lang.LoadLanguage(selectLang);

            //refresh TabCtrl to transfor language
            TabSelectedChanged(managerTbl, null);
        }

        private void OnImageMouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// 记录用户操作日志
        /// </summary>
        /// <param name="action">操作名称</param>
        private void AddLog(string action)
        {
            // One entry records the login user name and the action text, such as Login or Logout.
            LogInfo log = new LogInfo();
            log.Operater = LoginUser.Username;
            log.Action = action;

            LogHandler logHandler = new LogHandler();
            logHandler.AddLog(log);
        }
    }
}
