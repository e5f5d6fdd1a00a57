/*
 * A modal settings window. The caller fills the list and path properties, calls ShowWindow with an
 * optional page object, and gets back the boolean Result. When the window loads, any null list is
 * replaced with an empty one, and the given page, if there is one, is navigated to in the
 * WorkSpace element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MahApps.Metro.Controls;
using SolmeRo.Log;
using SolmeRo.Config;

namespace SolmeRo
{
    /// <summary>
    /// configWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigWindow : MetroWindow
    {
		#region Global Var

		/// <summary>
		/// This starts false, so ShowWindow returns false unless Result is set to true before the
		/// dialog closes.
		/// </summary>
		private bool mResult = false;
		private Object mNavigate = null;
		private List<CommCfgItem> mCommCfgItemList = null;
		private List<DialPlanCfgItem> mDialPlanCfgItemList = null;

		public List<SolmeRo.Config.Account> AccountList { get; set; }
		public string TemplateFilePath  { get; set; }
		public string DirConfigFiles  { get; set; }
		public string SysConfigPath { get; set; }

		#endregion

        public ConfigWindow()
        {
			InitializeComponent();
        }

		#region Window Event

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Replacing null lists here means page code reached after loading can add items
			// without null checks.
			if (CommCfgItemList == null)
				CommCfgItemList = new List<CommCfgItem>();

			if (DialPlanCfgItemList == null)
				DialPlanCfgItemList = new List<DialPlanCfgItem>();
			
			if (mNavigate != null)
				WorkSpace.NavigationService.Navigate(mNavigate);
		}

		#endregion

		#region event function

		/// <summary>
		/// Show the window as a dialog.
		/// </summary>
		/// <returns></returns>
		public bool ShowWindow(Object navigate)
		{
			// This must be stored before ShowDialog, because OnLoaded runs while the dialog is
			// opening and reads it.
			mNavigate = navigate;
			// ShowDialog blocks until the window closes. Its own return value is ignored, and the
			// Result property is returned instead.
			base.ShowDialog();
			return mResult;
		}
		#endregion

		#region Public function

		/// <summary>
		/// Comm Setting Config.
		/// </summary>
		public List<CommCfgItem> CommCfgItemList
		{
			get { return mCommCfgItemList; }
			set { mCommCfgItemList = value; }
		}

		/// <summary>
		/// Dial Plan Setting Config
		/// </summary>
		public List<DialPlanCfgItem> DialPlanCfgItemList
		{
			get { return mDialPlanCfgItemList; }
			set { mDialPlanCfgItemList = value; }
		}

		/// <summary>
		/// Result returned by ShowWindow.
		/// </summary>
		public bool Result
		{
			get { return mResult; }
			set { mResult = value; }
		}

		#endregion
    }
}
