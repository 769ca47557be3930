/*
 * A modal prompt that collects a password. Each change in the box enables Confirm only while the
 * box holds at least one character and no double quote. Confirm stores the text in Password with
 * DialogResult true, and Cancel clears Password with DialogResult false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenbeNia.Views.Windows
{
    public partial class PasswordPromptWindow : Window
    {
        /// <summary>
        /// Null after Cancel; callers should read it only when ShowDialog returns true.
        /// </summary>
        public string Password { get; private set; }

        public PasswordPromptWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PasswordInput.Focus();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // Presses that start in the password box stay with it instead of starting a window
            // drag.
            if (e.OriginalSource is PasswordBox)
            {
                return;
            }
            DragMove();
        }

        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            string password = PasswordInput.Password;
            ConfirmButton.IsEnabled = password.Length > 0 && !password.Contains('"');
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Password = PasswordInput.Password;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Password = null;
            DialogResult = false;
            Close();
        }
    }
}
