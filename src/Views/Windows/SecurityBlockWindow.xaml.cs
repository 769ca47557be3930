/*
 * A modal window shown when the game at a given path is blocked, with one of three texts chosen by
 * the operation: elevation needed, launch blocked, or, for any other value, file writes blocked.
 * The static Show helpers open it as a dialog over an owner. After it closes they report
 * ShouldRetry, which only the Retry button sets, and whether the always-run-as-admin check box was
 * ticked. Any left press drags the window, and the copy button puts the game path on the
 * clipboard.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace RenbeNia.Views.Windows
{
    public partial class SecurityBlockWindow : Window
    {
        private const SymbolRegular HeaderSymbol = (SymbolRegular)63167;

        private readonly string _gamePath;

        /// <summary>
        /// True only when the window was closed through Retry_Click; closing it any other way
        /// leaves it false.
        /// </summary>
        public bool ShouldRetry { get; private set; }

        /// <summary>
        /// Reads the check box that the Elevation variant makes visible; an unchecked or
        /// indeterminate (null) state counts as false.
        /// </summary>
        public bool AlwaysRunAsAdmin => AlwaysAdminCheck.IsChecked == true;

        public SecurityBlockWindow(SecurityBlockOperation operation, string gamePath)
        {
            InitializeComponent();
            // A null path is stored as empty, so the copy handler and the path label need no null
            // checks; a blank path is shown as a dash.
            _gamePath = gamePath ?? string.Empty;
            HeaderIcon.Symbol = HeaderSymbol;
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };
            PathText.Text = string.IsNullOrWhiteSpace(_gamePath) ? "—" : _gamePath;

            // Elevation returns early with its own steps, hides the copy-path button and shows the
            // admin check box.
            if (operation == SecurityBlockOperation.Elevation)
            {
                TitleText.Text = "Гра потребує прав адміністратора";
                MessageText.Text = "Windows вимагає запускати gta_sa.exe від імені адміністратора, тому лаунчер не може запустити гру у звичайному режимі.";
                StepsText.Text = "• Натисніть «Запустити від адміна» — лаунчер перезапуститься з правами адміністратора, після чого знову натисніть «ГРАТИ»\n• Або зніміть галку: ПКМ на gta_sa.exe → Властивості → Сумісність → «Запускати цю програму від імені адміністратора» (зняти) → ОК\n• Не встановлюйте гру в Program Files";
                RetryButton.Content = "Запустити від адміна";
                CopyPathButton.Visibility = Visibility.Collapsed;
                AlwaysAdminCheck.Visibility = Visibility.Visible;
                return;
            }

            if (operation == SecurityBlockOperation.Launch)
            {
                TitleText.Text = "Антивірус блокує запуск гри";
                MessageText.Text = "Windows або антивірус заблокували запуск gta_sa.exe (чи видалили його). Це не помилка лаунчера — гру помилково вважають загрозою.";
                StepsText.Text = AntivirusSteps();
                RetryButton.Content = "Повторити";
                return;
            }

            // Any operation other than Elevation or Launch falls through to the download text.
            TitleText.Text = "Антивірус блокує завантаження";
            MessageText.Text = "Windows або антивірус заблокували запис файлів гри (або видаляють їх). Це не помилка лаунчера.";
            StepsText.Text = AntivirusSteps();
            RetryButton.Content = "Повторити";
        }

        private static string AntivirusSteps()
        {
            return "• Додайте папку гри у виключення (білий список) вашого антивіруса\n• Відновіть файли гри з карантину антивіруса\n• Якщо у вас Захист Windows — додайте теку у «Виключення» та дозвольте її у «Контрольований доступ до папок»\n• Не встановлюйте гру в Program Files";
        }

        public static bool Show(Window owner, SecurityBlockOperation operation, string gamePath)
        {
            return Show(owner, operation, gamePath, out _);
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, and both results are read from the closed
        /// window afterwards. For example, ticking the box and then pressing Close returns false
        /// with alwaysAdmin set to true.
        /// </summary>
        public static bool Show(Window owner, SecurityBlockOperation operation, string gamePath, out bool alwaysAdmin)
        {
            var window = new SecurityBlockWindow(operation, gamePath) { Owner = owner };
            window.ShowDialog();
            alwaysAdmin = window.AlwaysRunAsAdmin;
            return window.ShouldRetry;
        }

        private void CopyPath_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, and a blank path copies nothing.
            try
            {
                if (!string.IsNullOrWhiteSpace(_gamePath))
                {
                    Clipboard.SetText(_gamePath);
                }
            }
            catch
            {
            }
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            ShouldRetry = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ShouldRetry = false;
            Close();
        }
    }
}
