/*
 * Runs a network-wide device discovery from a button. The click handler asks the SIP singleton to
 * queue a broadcast check-online notify and shows the outcome. On success it switches the host tab
 * control to the tab index given at construction. The button is enabled only when the operator's
 * AllowDiscovery flag is set.
 */
using SolmeRo.DB;
using SolmeRo.NORVEVO;
using SolmeRo.Log;
using System.Windows;
using System.Windows.Controls;

namespace SolmeRo
{
    /// <summary>
    /// Discovery.xaml 的交互逻辑
    /// </summary>
    public partial class DiscoveryPage : Page
    {
        private TabControl mTabCtrl = null;

        /// <summary>
        /// Index of the tab to show after a successful broadcast; MainWindow passes 1.
        /// </summary>
        private int mTargetTabIdx = 0;

        private User mOperater = null;

        public DiscoveryPage(TabControl tabCtrl, int targetTabIdx, User operater)
        {
            this.mTabCtrl = tabCtrl;
            this.mTargetTabIdx = targetTabIdx;
            this.mOperater = operater;

            InitializeComponent();
        }

        private void Discovery(object sender, RoutedEventArgs e)
        {
            SIPHandler sipHandler = SIPHandler.GetInstance();
            // A false result means only that the network is unavailable, and true means the notify
            // was queued, not that it was delivered.
            if (!sipHandler.MulticastNotify())
            {
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strNetworkNotReady"), Lang.GetDynamicString("strOk"));
            }
            else
            {
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strDiscoveryMsg"), Lang.GetDynamicString("strOk"));
                DiscoveryBtn.Focusable = false;
                mTabCtrl.SelectedIndex = mTargetTabIdx;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // OnLoaded reads AllowDiscovery, so a null operater throws here.
            if (this.mOperater.AllowDiscovery)
            {
                DiscoveryBtn.IsEnabled = true;
            }
            else
            {
                DiscoveryBtn.IsEnabled = false;
            }
        }
    }
}
