/*
 * Shows the window's shared account list in a grid, lets the user delete rows, and moves the
 * wizard on to the template editing page. The grid and the collection view are both bound to the
 * list that ConfigWindow owns, so any row removed here is also gone for later pages. Next first
 * commits any pending grid edits. It then reuses a forward page from navigation history, or builds
 * a new template page if every account has the same model as the first one. A plain click on a row
 * that is not selected replaces the selection, while Ctrl-clicks and clicks on selected rows leave
 * a multi-row selection alone.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SolmeRo.Config;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Data;
using SolmeRo.DB;

namespace SolmeRo
{
    public partial class ProvisionSelectionItems : Page
    {
        private ConfigWindow mWindow = null;

        /// <summary>
        /// Default view over the shared account list, refreshed after deletions so the grid shows
        /// the shorter list.
        /// </summary>
        ICollectionView view = null;
        private bool mGoBackEnable = true;

        public ProvisionSelectionItems(ConfigWindow wind)
        {
            mWindow = wind;
            InitializeComponent();

            ConfigList.ItemsSource = mWindow.AccountList;
            view = CollectionViewSource.GetDefaultView(mWindow.AccountList);
        }

        public bool GoBackEnable
        {
            get
            {
                return mGoBackEnable;
            }
            set
            {
                mGoBackEnable = value;
                // Keeps the Previous button's enabled state in step with the stored flag.
                PrevBtn.IsEnabled = value;
            }
        }

        private void HdlMenuEvent(object sender, RoutedEventArgs e)
        {
            MenuItem menu = (MenuItem)e.OriginalSource;

            // Only the menu item whose header matches the localized delete text does anything.
            if (menu.Header.Equals(Lang.GetDynamicString("strDelete")))
            {
                DeleteSelectedItems();
            }
        }
       
        private void Next(object sender, RoutedEventArgs e)
        {

            SetEndEdit(true);
            try
            {
                // GoForward throws when there is no forward history entry, and the catch then
                // builds a fresh template page.
                mWindow.WorkSpace.NavigationService.GoForward();
            }
            catch
            {
                // Every model is compared with the first account's model, and the first mismatch
                // shows a message and stays on this page.
                string tmp = mWindow.AccountList[0].Dev.Model;
                foreach (Account item in mWindow.AccountList)
                {
                    if (!item.Dev.Model.Equals(tmp))
                    {
                        UMessageBox.show(Lang.GetDynamicString("strDiffModels"));
                        return;
                    }
                }

                ProvisionTemplateEdit pte = new ProvisionTemplateEdit(mWindow);
                mWindow.WorkSpace.NavigationService.Navigate(pte);
            }

        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                DeleteSelectedItems();
                e.Handled = true;
            }
        }
        private void SetEndEdit(bool flag)
        {
            ConfigList.EndEdit(flag);
            ConfigList.EndEditRow(flag);
            ConfigList.EndNewRow(flag);
        }

        private void DeleteSelectedItems()
        {
            SetEndEdit(true);
            // The selected accounts are copied out first, because removing them from the bound
            // list changes the selection while it is still being read.
            if (ConfigList.SelectedItems.Length == 0) return;

            List<Account> tmpList = new List<Account>();
            for (int i = 0; i < ConfigList.SelectedItems.Length; i++)
            {
                tmpList.Add(ConfigList.SelectedItems[i] as Account);
            }

            foreach (Account item in tmpList)
            {
                mWindow.AccountList.Remove(item);
            }

            view.Refresh();
            // Once the list is empty, Next is disabled and nothing on this page enables it again.
            if (mWindow.AccountList.Count == 0)
                NextBtn.IsEnabled = false;

        }

       

        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // With Ctrl held, the grid's own multi-select handling decides the selection.
            if (Keyboard.IsKeyDown(Key.LeftCtrl)
                || Keyboard.IsKeyDown(Key.RightCtrl))
                return;

            C1.WPF.DataGrid.DataGridCell cell = ConfigList.GetCellFromFrameworkElement(e.OriginalSource as FrameworkElement);
            if (cell != null)
            {
                Account item = cell.Row.DataItem as Account;
                Account selected;
                foreach (object sel in ConfigList.SelectedItems)
                {
                    selected = sel as Account;
                    // Rows are matched by device MAC, not by reference, so clicking any
                    // already-selected row keeps the current selection.
                    if (selected.Dev.Mac == item.Dev.Mac)
                        return;
                }

                ConfigList.Selection.Clear();
                ConfigList.Selection.Add(cell);
            }
        }
    }
}
