/*
 * Lets a user with permission-edit rights view and change another user's permission flags. Users
 * are loaded through UserHandler, and their names fill the combo box in the same order, so
 * SelectedIndex indexes mUserList directly. Changing the selection reloads the check boxes from
 * the stored User and enables editing only when allowed. Apply copies the check box states back
 * onto that User and saves it after confirmation.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolmeRo.DB;
using C1.WPF.DataGrid;

namespace SolmeRo
{
    /// <summary>
    /// PermissionSetting.xaml 的交互逻辑
    /// </summary>
    public partial class PermissionSetting : Page
    {
        MainWindow mMainWind = null;
        List<string> mNameList = null;
        List<User> mUserList = null;

        public PermissionSetting(MainWindow mWind)
        {
            mMainWind = mWind;
            InitializeComponent();
        }

        /// <summary>
        /// Holds every permission check box so CurrentUserChanged can enable or disable them
        /// together.
        /// </summary>
        List<CheckBox> _chkBoxs = null;
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _chkBoxs = new List<CheckBox>();
            _chkBoxs.Add(DiscoveryChkBox);
            _chkBoxs.Add(UpgradeChkBox);
            _chkBoxs.Add(ProvisionChkBox);
            _chkBoxs.Add(RebootChkBox);
            _chkBoxs.Add(DelLogChkBox);
            _chkBoxs.Add(DelDevChkBox);
            _chkBoxs.Add(EditDevChkBox);
            _chkBoxs.Add(SyncChkBox);
            _chkBoxs.Add(ReprovisionChkBox);
            _chkBoxs.Add(EditPermissionChkBox);

            prepareUserList();
            // Selects the first user so the check boxes show that user's stored flags.
            UsersCBox.SelectedIndex = 0;
        }

        private void prepareUserList()
        {
            UserHandler userHandler = new UserHandler();
            mUserList = userHandler.GetAllUser();
            mNameList = new List<string>();
            foreach (User user in mUserList)
            {
                mNameList.Add(user.Username);
            }
            UsersCBox.ItemsSource = mNameList;
        }

        /// <summary>
        /// IsChecked is a nullable bool; both unchecked and indeterminate count as false.
        /// </summary>
        private bool GetCheckedState(CheckBox chkBox)
        {
            if (chkBox.IsChecked == true) return true;
            return false;
        }

        /// <summary>
        /// Changes the same User object held in mUserList, so a later reset shows the applied
        /// values even if UpdateUser does not persist them.
        /// </summary>
        private void UpdatePermission(object sender, RoutedEventArgs e)
        {
            if (UMessageBox.show(Lang.GetDynamicString("strConfirm"), Lang.GetDynamicString("strApply") + "?",
                     Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
            {
                UserHandler userHandler = new UserHandler();
                User user = mUserList[UsersCBox.SelectedIndex];
                user.AllowDiscovery = GetCheckedState(DiscoveryChkBox);
                user.AllowUpgrade = GetCheckedState(UpgradeChkBox);
                user.AllowProvision = GetCheckedState(ProvisionChkBox);
                user.AllowReboot = GetCheckedState(RebootChkBox);
                user.AllowDelLog = GetCheckedState(DelLogChkBox);
                user.AllowDelDev = GetCheckedState(DelDevChkBox);
                user.AllowGridEdit = GetCheckedState(EditDevChkBox);
                user.AllowSync = GetCheckedState(SyncChkBox);
                user.AllowReprovision = GetCheckedState(ReprovisionChkBox);
                user.AllowPermissionEdit = GetCheckedState(EditPermissionChkBox);
                userHandler.UpdateUser(user);
            }
        }

        /// <summary>
        /// Restores the check boxes from the selected User object in mUserList, without reading
        /// from UserHandler again.
        /// </summary>
        private void ResetPermission(object sender, RoutedEventArgs e)
        {
            User user = mUserList[UsersCBox.SelectedIndex];

            DiscoveryChkBox.IsChecked = user.AllowDiscovery;
            UpgradeChkBox.IsChecked = user.AllowUpgrade;
            ProvisionChkBox.IsChecked = user.AllowProvision;
            RebootChkBox.IsChecked = user.AllowReboot;
            DelLogChkBox.IsChecked = user.AllowDelLog;
            DelDevChkBox.IsChecked = user.AllowDelDev;
            EditDevChkBox.IsChecked = user.AllowGridEdit;
            SyncChkBox.IsChecked = user.AllowSync;
            ReprovisionChkBox.IsChecked = user.AllowReprovision;
            EditPermissionChkBox.IsChecked = user.AllowPermissionEdit;
        }

        /// <summary>
        /// Editing is enabled only when the selected name differs from the logged-in user's name
        /// and the logged-in user has AllowPermissionEdit. So nobody can change their own
        /// permissions here. The check boxes are reloaded for the new selection either way.
        /// </summary>
        private void CurrentUserChanged(object sender, SelectionChangedEventArgs e)
        {
            bool state = false;
            if (mMainWind == null)
                return;

            if (UsersCBox.SelectedItem.ToString() != mMainWind.LoginUser.Username &&
                 mMainWind.LoginUser.AllowPermissionEdit)
            {
                state = true;
            }

            foreach (CheckBox box in _chkBoxs)
            {
                box.IsEnabled = state;
            }
            ApplyBtn.IsEnabled = state;
            ResetBtn.IsEnabled = state;
            ResetPermission(null, null);
        }
    }
}
