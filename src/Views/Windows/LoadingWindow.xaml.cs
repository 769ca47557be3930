/*
 * A loading window that the user can drag by its root grid and that callers dismiss through
 * FadeOutAndCloseAsync, which fades the window out and closes it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace RenbeNia.Views.Windows
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }

        private void RootGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// The returned task completes only after the animation's Completed handler has closed the
        /// window, so awaiting it means the window is already gone; a 300 ms duration gives a task
        /// that finishes when the 300 ms fade ends.
        /// </summary>
        public Task FadeOutAndCloseAsync(TimeSpan duration)
        {
            var tcs = new TaskCompletionSource<bool>();
            var fade = new DoubleAnimation(1d, 0d, duration);
            fade.Completed += (s, e) =>
            {
                Close();
                tcs.SetResult(true);
            };
            BeginAnimation(OpacityProperty, fade);
            return tcs.Task;
        }
    }
}
