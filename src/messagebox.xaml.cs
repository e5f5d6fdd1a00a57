/*
 * A modal Metro-styled dialog with a message and two buttons, made and shown only by the static
 * show overloads. The one-button forms hide Button1 and make Button2, labelled OK by default, the
 * default button. The five-argument form labels both buttons, makes one of them the default
 * according to defaultYes, and returns result. Yes_MouseLeftButtonDown sets result to true and
 * closes; No_MouseLeftButtonDown and the Escape key set it to false and close.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.RegularExpressions;


using MahApps.Metro.Controls;

using SolmeRo.DB;
using SolmeRo.Config;

namespace SolmeRo {
	public partial class UMessageBox:MetroWindow {
		/// <summary>
		/// Stays false whenever the window closes other than through Yes_MouseLeftButtonDown, so
		/// the five-argument show then returns false.
		/// </summary>
		bool result=false;

		private UMessageBox() {
			InitializeComponent();
		}


		public string Message {
			get {
				return lblMsg.Text;
			}
			set {
				lblMsg.Text=value;
			}
		}

		public string Button1String {
			get {
				return Button1.Content.ToString();
			}
			set {
				Button1.Content=value;
			}
		}
		public string Button2String {
			get {
				return Button2.Content.ToString();
			}
			set {
				Button2.Content=value;
			}
		}

		public static void show(string msg) {
			UMessageBox box=new UMessageBox();

			box.Title=Lang.GetDynamicString("strTips");

			box.Message=msg;
			box.Button2String=Lang.GetDynamicString("strOk");
			box.Button1.Opacity=0;
			box.Button1.Visibility=Visibility.Collapsed;

			// Focus together with IsDefault lets Enter press Button2 as soon as the dialog opens.
			box.Button2.Focus();
			box.Button2.IsDefault=true;
			box.ShowDialog();
			}

		public static void show(string title,string msg,string button) {
			UMessageBox box=new UMessageBox();

			// Only null falls back to the localized tips and OK strings; an empty string is used
			// as it is.
			if(title==null)title=Lang.GetDynamicString("strTips");
			if(button==null)button=Lang.GetDynamicString("strOk");
			box.Title=title;

			box.Message=msg;
			box.Button2String=button;
			box.Button1.Opacity=0;
			box.Button1.Visibility=Visibility.Collapsed;

			box.Button2.Focus();
			box.Button2.IsDefault=true;
			box.ShowDialog();
			}

		public static bool show(string title,string msg,string strBtn1,string strBtn2,bool defaultYes) {
			UMessageBox box=new UMessageBox();

			box.Title=title;

			box.Message=msg;
			box.Button1String=strBtn1;
			box.Button2String=strBtn2;

			if(defaultYes) {
				box.Button1.Focus();
				box.Button1.IsDefault=true;
			}
			else {
				box.Button2.Focus();
				box.Button2.IsDefault=true;
			}
			box.ShowDialog();

			// ShowDialog blocks until the window has closed, so result is final by this point.
			return box.result;
		}

		
		private void Yes_MouseLeftButtonDown(object sender,RoutedEventArgs e) {
			result=true;
			this.Close();
		}

		private void No_MouseLeftButtonDown(object sender,RoutedEventArgs e) {
			result=false;
			this.Close();
		}

		/// <summary>
		/// Once the mouse leaves a button, it is no longer the default, so Enter stops pressing it.
		/// </summary>
		private void Button2_MouseLeave(object sender,MouseEventArgs e) {
			Button2.IsDefault=false;
		}

		private void Button1_MouseLeave(object sender,MouseEventArgs e) {
			Button1.IsDefault=false;
		}

		private void main_PreviewKeyDown(object sender,KeyEventArgs e) {
			UIElement item=(UIElement)e.OriginalSource;

			if(e.Key==Key.Escape) {
				result=false;
				this.Close();
			}
		}
	}

}
