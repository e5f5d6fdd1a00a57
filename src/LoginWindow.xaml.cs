/*
 * Runs the login window, which has no built-in hints: the name box shows the localized prompt in
 * grey as a placeholder, and a separate label sits over the password box until the user types.
 * Login checks both fields, locks the inputs while it looks up the user and checks the password,
 * then opens MainWindow with that user or unlocks everything again. Pressing Enter also starts
 * Login, and OnLoaded sets up the database that Login queries.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using SolmeRo.DB;

namespace SolmeRo
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void MouseLeftClick(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by any area that raises this handler; DragMove needs the
            // left mouse button to be down.
            this.DragMove();   //拖动Window
        }

        private void TextBoxFocusOff(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.TextBox tbox = (System.Windows.Controls.TextBox)sender;
            // Text equal to the prompt counts as empty, so leaving the box blank or unchanged puts
            // the grey placeholder back.
            if (tbox.Text == Lang.GetDynamicString("strLoginName") || tbox.Text.Length == 0)
            {
                tbox.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFACACAC"));
                tbox.Text = Lang.GetDynamicString("strLoginName");
            }
        }

        private void TextBoxFocusOn(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.TextBox tbox = (System.Windows.Controls.TextBox)sender;
            // Clears only the placeholder, so a name the user typed earlier is kept.
            if (tbox.Text == Lang.GetDynamicString("strLoginName"))
            {
                tbox.Clear();
                tbox.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        private void PasswordBoxFocusOn(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.PasswordBox tbox = (System.Windows.Controls.PasswordBox)sender;
            tbox.Foreground = System.Windows.Media.Brushes.Black;

            // The tPasswd label is the password hint; it is hidden on focus and shown again on
            // blur only if nothing was typed.
            this.tPasswd.Content = "";
        }


        private void PasswordBoxFocusOff(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.userPwd.Password.Length == 0)
            {
                this.tPasswd.Content = Lang.GetDynamicString("strLoginPwd");
            }
        }

        private void Login(object sender, System.Windows.RoutedEventArgs e)
        {           
            // The prompt text must be rejected too, because it fills the box whenever no name was
            // entered.
            if (this.userName.Text.Length == 0 || this.userName.Text == Lang.GetDynamicString("strLoginName"))
            {
                this.LoginMsg.Text = Lang.GetDynamicString("strInputUser");
                this.LoginMsg.Visibility = System.Windows.Visibility.Visible;

                return;
            }

            if (this.userPwd.Password.Length == 0)
            {
                this.LoginMsg.Text = Lang.GetDynamicString("strInputPasswd");
                this.LoginMsg.Visibility = System.Windows.Visibility.Visible;

                return;
            }

            // Locks the button and both inputs before the lookup so a second click or Enter cannot
            // start another attempt.
            this.LoginMsg.Visibility = System.Windows.Visibility.Hidden;
            this.LoginBtn.Content = Lang.GetDynamicString("strLoging");
            this.LoginBtn.IsEnabled = false;

            this.userName.Foreground = System.Windows.Media.Brushes.Gray;
            this.userName.IsHitTestVisible = false;
            this.userPwd.Foreground = System.Windows.Media.Brushes.Gray;
            this.userPwd.IsHitTestVisible = false;

            User u = new UserHandler().GetUserByName(userName.Text);
            // An unknown name and a wrong password give the same message; this branch undoes every
            // lock set above.
            if (u == null || !u.CheckPassword(this.userPwd.Password))
            {
                this.LoginMsg.Text = Lang.GetDynamicString("strAuthenticationFailed");
                this.LoginMsg.Visibility = System.Windows.Visibility.Visible;
                this.userName.IsHitTestVisible = true;
                this.userName.Foreground = System.Windows.Media.Brushes.Black;
                this.userPwd.IsHitTestVisible = true;
                this.userPwd.Foreground = System.Windows.Media.Brushes.Black;
                this.LoginBtn.Content = Lang.GetDynamicString("strLogin");
                this.LoginBtn.IsEnabled = true;
            }
            else
            {
                // The found user is handed over before MainWindow is shown, and this window closes
                // only after the new one is open.
                MainWindow main = new MainWindow();
                main.LoginUser = u;
                main.Show();
                this.Close();
            }
        }


        private void Exit(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        private void PreviewClick(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled keeps Return from reaching the focused control; the key
                // event args are passed on, which Login does not read.
                e.Handled = true;
                Login(sender, e);
            }
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DBHelpler db = DBHelpler.GetInstance();
            db.InitDB();
        }
    }
}
