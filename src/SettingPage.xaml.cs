/*
 * Settings page whose tabs load the configuration, account and permission pages into frames, each
 * one created new on navigation. The permission tab stays visible only for an administrator who
 * also has AllowPermissionEdit.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmeRo
{
    /// <summary>
    /// SettingPage.xaml 的交互逻辑
    /// </summary>
    public partial class SettingPage : Page
    {
        private MainWindow mMainWind = null;

        public SettingPage(MainWindow mWind)
        {
            InitializeComponent();

            mMainWind = mWind;

            if (mMainWind.LoginUser.Priority != (int)SolmeRo.DB.User.Priorities.administrator ||
                !mMainWind.LoginUser.AllowPermissionEdit)
            {
                TabPermission.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The sender is cast to Frame, so these handlers must be attached to Frame events. Each
        /// call navigates to a new page instance.
        /// </summary>
        private void ShowCfgSetting(object sender, RoutedEventArgs e)
        {
            (sender as Frame).NavigationService.Navigate(new ConfigSetting());
        }

        private void ShowAccountSetting(object sender, RoutedEventArgs e)
        {
            (sender as Frame).NavigationService.Navigate(new AccountSetting(mMainWind));
        }

        private void ShowPermissionSetting(object sender, RoutedEventArgs e)
        {
            (sender as Frame).NavigationService.Navigate(new PermissionSetting(mMainWind));
        }
    }
}
