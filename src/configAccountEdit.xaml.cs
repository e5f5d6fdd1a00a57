/*
 * Builds one device config file per row of an editable account grid, starting from a template file
 * chosen on the parent ConfigPage. The page starts with 100 blank Account rows; the count can be
 * changed, and rows can be filled in by hand or replaced by an Excel import through ExcelHelper.
 * Next checks that every row has a file name, then a BackgroundWorker copies the template once per
 * account. It writes the account settings and the IP into each copy, as XML or as text depending
 * on the template's extension. OnLoaded must run before Next, import or export, because it creates
 * the Excel helper and the system config reader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.IO;
using C1.WPF.DataGrid;
using Microsoft.Win32;
using SolmeRo.Config;

namespace SolmeRo
{
    /// <summary>
    /// ConfigAccountEdit.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigAccountEdit : Page
    {
        /// <summary>
        /// Row count shown in FileAmountTBox; SetFileAmount and ClearSelectedCells set it again
        /// from accountList.Count.
        /// </summary>
        int mFileAmount = 100;
        ConfigPage mWindow = null;
        List<Account> accountList = null;
        /// <summary>
        /// Default collection view over accountList, refreshed after edits; ImportExcel rebuilds it
        /// when it replaces the list.
        /// </summary>
        ICollectionView view = null;
        ExcelHelper excelHelper = null;
        CfgXmlUtils mSysConfig = null;

        /// <summary>
        /// Chosen per generated file from the template extension; the Apply methods read it to pick
        /// XML or text editing.
        /// </summary>
        bool mIsXml = false;

        /// <summary>
        /// Prefills the grid with mFileAmount empty accounts, so a new page shows 100 blank rows.
        /// It hooks the parent's Unloaded event rather than its own, so cleanup runs when the whole
        /// config page goes away.
        /// </summary>
        public ConfigAccountEdit(ConfigPage wind)
        {
            mWindow = wind;
            InitializeComponent();
            accountList = new List<Account>();
            for (int i = 0; i < mFileAmount; i++)
            {
                accountList.Add(new Account());
            }
            AccountGrid.ItemsSource = accountList;
            view = CollectionViewSource.GetDefaultView(accountList);
            mWindow.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Both helpers are created here rather than in the constructor, so the handlers that use
        /// them depend on Loaded having already fired.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            FileAmountTBox.Text = mFileAmount.ToString();
            excelHelper = new ExcelHelper();
            mSysConfig = new CfgXmlUtils(mWindow.SysConfigPath);
        }

        /// <summary>
        /// Unsubscribes itself first so the parent keeps no reference to this page. It then
        /// detaches the grid from the list and forces a full collection plus finalizer pass to
        /// release grid resources.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            mWindow.Unloaded -= OnUnloaded;
            AccountGrid.Rows.CollapseAll();
            AccountGrid.Columns.Clear();
            AccountGrid.ItemsSource = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Pending cell edits are committed first, otherwise a name still being typed would not yet
        /// be in its Account. Any row with a null or empty FileName stops the run, and the message
        /// gives the 1-based row, so index 4 shows as 5. A false result from BGWorker.show is
        /// reported as a generic error.
        /// </summary>
        private void Next(object sender, RoutedEventArgs e)
        {
            // check file name firstly
            EndEditAccountGrid(true);
            for (int i = 0; i < AccountGrid.Rows.Count; i++)
            {
                Account account = AccountGrid.Rows[i].DataItem as Account;
                if (account == null || account.FileName == null || account.FileName.Length <= 0)
                {
                    UMessageBox.show(Lang.GetDynamicString("strTips"),
                        Lang.GetDynamicString("strFileNameNotEmpty") + (i + 1).ToString(), Lang.GetDynamicString("strOk"));
                    return;
                }
            }

            if (UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strMsgApplyCfg"),
                                Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += WorkerDoWork;
                if (!BGWorkerWindow.BGWorker.show(Lang.GetDynamicString("strProcessing"), "", worker))
                {
                    worker.Dispose();
                    UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strMsgError"), Lang.GetDynamicString("strOk"));
                }
                else worker.Dispose();
            }
        }

        /// <summary>
        /// Runs on the worker thread and handles accounts in list order. Any exception while
        /// creating the folder or copying the template, or a false result from either Apply method,
        /// sets e.Cancel and stops the loop. Files written before the failure stay on disk.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            double count = 0;
            string file = null;

            foreach (Account account in accountList)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                // create config file
                try
                {
                    // Output goes to "<DirConfigFiles>/<Model>"; with the ConfigPage defaults that
                    // is "configFiles/" followed by the model. An account named "Room101" becomes
                    // "room101.cfg", and any existing file with that name is overwritten.
                    string dir = mWindow.DirConfigFiles + "/" + mWindow.Model;
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    file = dir + "/" + account.FileName.ToLower() + ".cfg";
                    File.Copy(mWindow.TemplateFilePath, file, true);
                    // The comparison is case-sensitive, so only a lowercase ".xml" extension
                    // selects XML editing.
                    if (Path.GetExtension(mWindow.TemplateFilePath).Equals(".xml"))
                        mIsXml = true;
                }
                catch  // if setting is wrong it will throw an exception
                {
                    e.Cancel = true;
                    break;
                }

                // Progress is reported before the account is applied; count is a double so the
                // division is not truncated to 0. With 100 accounts, the third one reports 2 / 100
                // * 100 = 2.
                worker.ReportProgress((int)(count / accountList.Count * 100), account.FileName);
                if (!ApplyAccount2Config(account, file))
                {
                    e.Cancel = true;
                    break;
                }
                if (!ApplyIp2Config(account, file))
                {
                    e.Cancel = true;
                    break;
                }
                count++;
                System.Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Reads the "Common/Account" mapping from the system config, then edits the copied file in
        /// place. XML templates go through ModifyAccountNodeValue at index 0; text templates go
        /// through AdvanceCfg under the "SIP1" section. The text branch leaves flag true because no
        /// status comes back.
        /// </summary>
        private bool ApplyAccount2Config(Account account, string file)
        {
            bool flag = true;
            ConfigNode node = mSysConfig.GetXmlNode("Common/Account");
            if (mIsXml)
            {
                CfgXmlUtils xml = new CfgXmlUtils(file);
                flag = xml.ModifyAccountNodeValue(node, account, 0);
                xml.FormatAndSave();
            }
            else
            {
                CfgTxtUtils txt = new CfgTxtUtils(file);
                new AdvanceCfg().modifyAccountValue(txt, node, account, "SIP1");
                txt.save(file);
            }
            return flag;
        }

        /// <summary>
        /// The config key for the IP comes from the NameInConfig of the system config's
        /// "Common/Network/WAN_IP" node. The file is reopened and saved again, separately from
        /// ApplyAccount2Config.
        /// </summary>
        private bool ApplyIp2Config(Account account, string file)
        {
            bool flag = false;
            string ipKey = mSysConfig.GetXmlNode("Common/Network/WAN_IP").NameInConfig;
            if (mIsXml)
            {
                CfgXmlUtils xml = new CfgXmlUtils(file);
                flag = xml.ModifyNodeValue(ipKey, account.Ip);
                xml.FormatAndSave();
            }
            else
            {
                CfgTxtUtils txt = new CfgTxtUtils(file);
                txt.modifyLine(txt.parseValue(ipKey), account.Ip);
                flag = true;
                txt.save(file);
            }
            return flag;
        }

        private void Previous(object sender, RoutedEventArgs e)
        {
            mWindow.ConfigFrame.NavigationService.GoBack();
        }

        #region control event
        /// <summary>
        /// Commits pending edits before acting on the menu. The item is identified by comparing its
        /// header with the localized "strDelete" text, so the comparison depends on the current
        /// language.
        /// </summary>
        private void HdlAccountGridMenuEvent(object sender, RoutedEventArgs e)
        {
            AccountGrid.EndEdit(false);
            AccountGrid.EndEditRow(true);
            AccountGrid.EndNewRow(true);
            MenuItem item = (MenuItem)e.OriginalSource;
            if (item.Header.Equals(Lang.GetDynamicString("strDelete")))
            {
                ClearSelectedCells();
            }
        }

        /// <summary>
        /// Delete clears the selected cells through ClearSelectedCells; marking the event handled
        /// keeps the grid from running its own delete handling.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                ClearSelectedCells();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The clearing is queued on the dispatcher so it runs after the current input event
        /// finishes. Each selected cell is matched to an Account property by comparing its column
        /// header with localized strings; a header that matches none of them is left untouched.
        /// Rows are blanked, never removed, so the count shown afterwards does not change.
        /// </summary>
        private void ClearSelectedCells()
        {
            this.AccountGrid.EndEditRow(true);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Cursor = Cursors.Wait;
                foreach (C1.WPF.DataGrid.DataGridCell cell in this.AccountGrid.Selection.SelectedCells)
                {
                    // The row of cell represents a data item ?
                    Account account = cell.Row.DataItem as Account;
                    // A selected cell with no Account behind it has no values to clear.
                    if (account == null)
                        continue;

                    string text = cell.Column.GetColumnText();
                    if (text.Equals(Lang.GetDynamicString("strFileName")))
                    {
                        account.FileName = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strDisplayName")))
                    {
                        account.DisplayName = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strSipAccount")))
                    {
                        account.SipAccount = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strSipPwd")))
                    {
                        account.SipPasswd = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strSipSrv")))
                    {
                        account.SipServer = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strSipPort")))
                    {
                        account.SipPort = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strBackUpSipSrv")))
                    {
                        account.BackUpSipServer = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strBackUpSrvPort")))
                    {
                        account.BackUpSipSrvPort = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strLocalDomain")))
                    {
                        account.LocalDomain = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strIpAddr")))
                    {
                        account.Ip = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strHotLine")))
                    {
                        account.HotLineNum = string.Empty;
                    }
                    else if (text.Equals(Lang.GetDynamicString("strMwi")))
                    {
                        account.MwiNum = string.Empty;
                    }
                }
                // accountList is a plain List, which raises no change notifications, so the view
                // is refreshed for the grid to show the blanked values.
                if (view != null)
                    view.Refresh();
                mFileAmount = accountList.Count;
                FileAmountTBox.Text = mFileAmount.ToString();
                this.Cursor = Cursors.Arrow;
            }));
        }

        /// <summary>
        /// Accepts a whole number from 0 to 5000; a parse failure or an out-of-range value only
        /// shows a message. Going from 100 rows to 120 appends 20 blank accounts; going to 80
        /// removes the last 20 rows together with their data.
        /// </summary>
        private void SetFileAmount(object sender, RoutedEventArgs e)
        {
            int number = 0;
            mFileAmount = accountList.Count;
            try
            {
                number = int.Parse(FileAmountTBox.Text);
                if (number < 0 || number > 5000)
                    throw new Exception();
            }
            catch
            {
                UMessageBox.show(Lang.GetDynamicString("strNumberInvalid"));
                return;
            }

            if (number != mFileAmount)
            {
                int i;
                if (number > mFileAmount)
                {
                    for (i = 0; i < (number - mFileAmount); i++)
                    {
                        accountList.Add(new Account());
                    }
                }
                else if (number < mFileAmount)
                {
                    for (i = 0; i < (mFileAmount - number); i++)
                    {
                        accountList.Remove(accountList[accountList.Count - 1]);
                    }
                }

                // Resetting ItemsSource to null and back makes the grid pick up the added or
                // removed rows, which a plain List cannot announce.
                if (view != null)
                {
                    AccountGrid.ItemsSource = null;
                    AccountGrid.ItemsSource = accountList;
                    view.Refresh();
                }
                mFileAmount = number;
            }
        }

        private void TBoxFocusOn(object sender, KeyboardFocusChangedEventArgs e)
        {
            EndEditAccountGrid(true);
        }

        private void BtnFocusOn(object sender, RoutedEventArgs e)
        {
            EndEditAccountGrid(true);
        }

        private void EndEditAccountGrid(bool flag)
        {
            AccountGrid.EndEdit(flag);
            AccountGrid.EndEditRow(flag);
        }

        /// <summary>
        /// With Ctrl held, the grid's own multi-select is left alone. Clicking a cell that is
        /// already selected keeps the current selection. Clicking any other cell makes it the only
        /// selected cell.
        /// </summary>
        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                return;

            C1.WPF.DataGrid.DataGridCell cell = AccountGrid.GetCellFromFrameworkElement((System.Windows.FrameworkElement)e.OriginalSource);
            if (cell != null)
            {
                if (AccountGrid.Selection.SelectedCells.Contains(cell))
                    return;
                AccountGrid.Selection.Clear();
                AccountGrid.Selection.Add(cell);
            }
        }
        #endregion

        /// <summary>
        /// Offers .xlsx first and then .xls; the helper's boolean result picks the success or
        /// failure message.
        /// </summary>
        private void ExportExcel(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = Lang.GetDynamicString("strExcelFile07") + "|*.xlsx|" 
                         + Lang.GetDynamicString("strExcelFile03") + "|*.xls";
            dialog.AddExtension = true;
            if (dialog.ShowDialog() == true)
            {
                if (excelHelper.ExportExcel(dialog.FileName))
                    UMessageBox.show(Lang.GetDynamicString("strSaveSuccess"));
                else
                    UMessageBox.show(Lang.GetDynamicString("strSaveFail"));
            }
        }

        /// <summary>
        /// Only files under 100,000,000 bytes are imported. ExcelHelper first collects repeated
        /// file names; any repeat blocks the import and lists each name on its own line.
        /// </summary>
        private void ImportExcel(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = Lang.GetDynamicString("strExcelFile07") + "|*.xlsx|" 
                          + Lang.GetDynamicString("strExcelFile03") + "|*.xls"; 
            dialog.Multiselect = false;
            if (dialog.ShowDialog().Value)
            {
                long fileSize = 0;
                var fileName = dialog.FileName;
                try
                {
                    // The size check reads the stream length; if opening fails the error is shown
                    // and nothing is imported.
                    using (Stream stream = dialog.OpenFile())
                        fileSize = stream.Length;
                }
                catch
                {
                    UMessageBox.show(Lang.GetDynamicString("strImportFail"));
                    return;
                }

                // If there are no repeated names, the converted list replaces the grid source, the
                // view and the count text. A null conversion result leaves the current rows
                // unchanged.
                if (fileSize < 100000000)
                {
                    var data = excelHelper.ImportExcel(fileName);
                    var repList = excelHelper.getRepData(data);
                    
                    if (repList.Count == 0)
                    {
                        // The imported list replaces the grid source and the view; a file that
                        // could not be read leaves both as they were.
                        List<Account> imported = excelHelper.toAccountList(data);
                        if (imported != null)
                        {
                            accountList = imported;
                            view = CollectionViewSource.GetDefaultView(accountList);
                            AccountGrid.ItemsSource = accountList;
                            FileAmountTBox.Text = accountList.Count + "";
                        }
                    }
                    else
                    {
                        // msg starts as null; string concatenation treats null as empty, so the
                        // first line builds normally.
                        string msg = null;
                        foreach (string str in repList)
                        {
                            msg += "            " + Lang.GetDynamicString("strFileName") + ": " + str + ", "
                                 + Lang.GetDynamicString("strRepFileTips") + "\n";
                        }
                        UMessageBox.show(Lang.GetDynamicString("strRepeatFileName"), msg, Lang.GetDynamicString("strOk"));
                    }
                }
                else
                    UMessageBox.show(Lang.GetDynamicString("strFileLarge"));
            }
        }
    }
}
