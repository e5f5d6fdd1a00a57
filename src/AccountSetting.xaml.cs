/*
 * Lets the logged-in user change their own password, and lets an administrator who also has
 * AllowPermissionEdit add and delete accounts. Each operation creates a new UserHandler and reads
 * or writes accounts through it, and passwords are stored only as User.HashPassword results.
 * OnLoaded clears both input panels and then calls prepareUserList. prepareUserList builds
 * mUserList and mNameList in the same order, so the index selected in UsersCBox also picks the
 * matching User. After a password change the in-memory login user gets the new hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolmeRo.DB;

namespace SolmeRo
{
    /// <summary>
    /// AccountSetting.xaml 的交互逻辑
    /// </summary>
    public partial class AccountSetting : Page
    {
        /// <summary>
        /// Owning window; its LoginUser decides which panels show and gets the new hash after a
        /// password change.
        /// </summary>
        private MainWindow mMainWind = null;
        /// <summary>
        /// Accounts as prepareUserList last read them, in the same order as mNameList, so a
        /// UsersCBox index selects the matching User here.
        /// </summary>
        private List<User> mUserList = null;
        private List<string> mNameList = null;

        public AccountSetting(MainWindow mWind)
        {
            mMainWind = mWind;
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every load, so the panels are cleared and the account list is reloaded from the
        /// store each time the page is shown again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoginUserLbl.Content = mMainWind.LoginUser.Username;

            // The test needs both conditions: a non-administrator, or an administrator without
            // AllowPermissionEdit, gets both account expanders collapsed.
            if (mMainWind.LoginUser.Priority != (int)User.Priorities.administrator ||
                !mMainWind.LoginUser.AllowPermissionEdit)
            {
                AddUserExp.Visibility = Visibility.Collapsed;
                DelUserExp.Visibility = Visibility.Collapsed;
            }

            ResetModifyPwdPanel(null, null);
            ResetAddPanel(null, null);
            prepareUserList();
        }

        /// <summary>
        /// Only the first failing check writes its tip, so a wrong old password together with an
        /// empty new one shows only the old-password tip. Tips from an earlier attempt stay until
        /// ResetModifyPwdPanel runs.
        /// </summary>
        private void ModifyPwd(object sender, RoutedEventArgs e)
        {

            if (!mMainWind.LoginUser.CheckPassword(OldPwdPBox.Password))
            {
                OldPwdTip.Content = "* " + Lang.GetDynamicString("strWrongPwd");
            }
            else if (NewPwdPBox.Password.Length == 0)
            {
                NewPwdTip.Content = "* " + Lang.GetDynamicString("strNotEmpty");
            }
            else if (CfmPwdPBox.Password.Length == 0)
            {
                CfmPwdTip.Content = "* " + Lang.GetDynamicString("strNotEmpty");
            }
            else if (NewPwdPBox.Password != CfmPwdPBox.Password)
            {
                CfmPwdTip.Content = "* " + Lang.GetDynamicString("strNotEquals");
            }
            else if (UMessageBox.show(Lang.GetDynamicString("strWarning"),
                                     Lang.GetDynamicString("strApply") + "?",
                                     Lang.GetDynamicString("strYes"),
                                     Lang.GetDynamicString("strNo"), false))
            {
                UserHandler userHandler = new UserHandler();
                // The account is read again by name and only its password hash is changed before
                // it is written back.
                User user = userHandler.GetUserByName(mMainWind.LoginUser.Username);
                user.Password = User.HashPassword(NewPwdPBox.Password);
                userHandler.UpdateUser(user);
                // Without this, a second change in the same session would check the old password
                // against the stale hash.
                mMainWind.LoginUser.Password = user.Password;

                ResetModifyPwdPanel(null, null);
            }
        }

        /// <summary>
        /// Also wired as a button handler, so it ignores its arguments and is called with nulls
        /// from code.
        /// </summary>
        private void ResetModifyPwdPanel(object sender, RoutedEventArgs e)
        {
            NewPwdPBox.Password = string.Empty;
            OldPwdPBox.Password = string.Empty;
            CfmPwdPBox.Password = string.Empty;

            NewPwdTip.Content = "*";
            OldPwdTip.Content = "*";
            CfmPwdTip.Content = "*";
        }

        private void ResetAddPanel(object sender, RoutedEventArgs e)
        {
            NewUserTBox.Text = string.Empty;
            NewUserPwdPBox.Password = string.Empty;
            NewUsrCfmPwdPBox.Password = string.Empty;

            ClearAddPanelTip();
        }


        private void ClearAddPanelTip()
        {
            NewUsrCfmPwdTip.Content = "*";
            NewUserTip.Content = "*";
            NewUsrPwdTip.Content = "*";
        }

        /// <summary>
        /// Tips are cleared first so that only the current first failure shows. The checks run in
        /// order: name not empty, name not already taken, password not empty, confirmation not
        /// empty, then the two passwords equal.
        /// </summary>
        private void AddAccount(object sender, RoutedEventArgs e)
        {
            UserHandler userHandler = new UserHandler();

            ClearAddPanelTip();

            if (NewUserTBox.Text.Length == 0)
            {
                NewUserTip.Content = "* " + Lang.GetDynamicString("strNotEmpty");
            }
            else
            {
                User user = userHandler.GetUserByName(NewUserTBox.Text);
                // A non-null lookup means the name is taken. No other field is checked until the
                // name is fixed.
                if(user != null)
                {
                    NewUserTip.Content = "* " + Lang.GetDynamicString("strUsrExist");
                }
                else if (NewUserPwdPBox.Password.Length == 0)
                {
                    NewUsrPwdTip.Content = "* " + Lang.GetDynamicString("strNotEmpty");
                }
                else if (NewUsrCfmPwdPBox.Password.Length == 0)
                {
                    NewUsrCfmPwdTip.Content = "* " + Lang.GetDynamicString("strNotEmpty");
                }
                else if (NewUserPwdPBox.Password != NewUsrCfmPwdPBox.Password)
                {
                    NewUsrCfmPwdTip.Content = "* " + Lang.GetDynamicString("strNotEquals");
                }
                else
                {
                    user = new User();
                    user.Username = NewUserTBox.Text;
                    user.Password = SolmeRo.DB.User.HashPassword(NewUserPwdPBox.Password);
                    // The localized administrator text is compared with the selected item. No
                    // selection, or the user entry, gives user priority with default flags.
                    if (PriorityCBox.SelectedItem != null &&
                        (PriorityCBox.SelectedItem.ToString()).Equals(Lang.GetDynamicString("strPrioAdmin")))
                    {
                        user.Priority = (int)SolmeRo.DB.User.Priorities.administrator;
                        user.AllowDelDev = true;
                        user.AllowDiscovery = true;
                        user.AllowGridEdit = true;
                        // A new administrator gets every listed right except permission editing.
                        // OnLoaded and SettingPage test for that right, so this account cannot
                        // manage accounts or see the permission tab.
                        user.AllowPermissionEdit = false;
                        user.AllowProvision = true;
                        user.AllowReboot = true;
                        user.AllowDelLog = true;
                        user.AllowUpgrade = true;
                        user.AllowSync = true;
                        user.AllowReprovision = true;
                    }
                    else
                    {
                        user.Priority = (int)SolmeRo.DB.User.Priorities.user;
                    }

                    // If AddUser returns false, no message is shown and the entered values stay in
                    // the panel.
                    if (userHandler.AddUser(user))
                    {
                        UMessageBox.show(Lang.GetDynamicString("strSuccess"));
                        ResetAddPanel(null, null);
                        prepareUserList();
                    }
                }

            }
        }

        /// <summary>
        /// Both lists are rebuilt from the store on every call: on load, after an add and after a
        /// delete.
        /// </summary>
        private void prepareUserList()
        {
            UserHandler userHandler = new UserHandler();

            mUserList = userHandler.GetAllUser();
            mNameList = new List<string>();

            foreach(User user in mUserList)
            {
                mNameList.Add(user.Username);
            }

            // With at most one account, for example only the login user, delete is disabled, so
            // this page cannot remove the last account.
            if (mNameList.Count <= 1)
                DelUserBtn.IsEnabled = false;
            else
                DelUserBtn.IsEnabled = true;

            UsersCBox.ItemsSource = mNameList;

            // This runs again after every add and delete, so the priority entries are added only
            // once. AddAccount compares against the same localized text.
            if (false == PriorityCBox.HasItems)
            {
                PriorityCBox.Items.Add(Lang.GetDynamicString("strPrioAdmin"));
                PriorityCBox.Items.Add(Lang.GetDynamicString("strPrioUser"));
            }
        }

        private void DeleteAccount(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected.
            if (UsersCBox.SelectedIndex < 0)
                return;

            // Indexing mUserList by the combo index works because UsersCBox.ItemsSource is
            // mNameList, built in the same order. The login user's own account is refused with a
            // message before any confirmation is asked.
            if (mMainWind.LoginUser.Username.Equals(mUserList[UsersCBox.SelectedIndex].Username))
            {
                UMessageBox.show(Lang.GetDynamicString("strDeleteMessage"));
            }
            else if(UMessageBox.show(Lang.GetDynamicString("strWarning"),
                         Lang.GetDynamicString("strDeleteCheck"),
                         Lang.GetDynamicString("strYes"),
                         Lang.GetDynamicString("strNo"),true))
            {
                UserHandler userHandler = new UserHandler();
                // The account is deleted by Id, not by name.
                if (userHandler.DeleteUser(mUserList[UsersCBox.SelectedIndex].Id) == true)
                {
                    if (mMainWind.LoginUser.Username.Equals(mUserList[UsersCBox.SelectedIndex].Username))
                    {
                        UMessageBox.show(Lang.GetDynamicString("strRestartToApply"));
                        System.Diagnostics.Process.Start(System.Windows.Application.ResourceAssembly.Location);
                        System.Windows.Application.Current.Shutdown();
                    }
                    else
                    {
                        mNameList.Remove(mUserList[UsersCBox.SelectedIndex].Username);
                        // Reloading from the store gives the current accounts and sets the delete
                        // button for the new count.
                        prepareUserList();
                        UsersCBox.Items.Refresh();
                    }
                }
            }
        }
    }
}
