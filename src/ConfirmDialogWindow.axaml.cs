/*
 * A modal yes/no confirmation window: it loads its layout from XAML, fills in the title, message
 * and confirm-button text, and closes with true on confirm or false on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace desktop
{
    public partial class ConfirmDialogWindow : Window
    {
        public ConfirmDialogWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() loads the XAML first, so FindControl can find the named controls.
        /// </summary>
        public ConfirmDialogWindow(string title, string message, string confirmText = "YES, FINISH DAY") : this()
        {
            var titleBlock = this.FindControl<TextBlock>("txtTitle");
            var messageBlock = this.FindControl<TextBlock>("txtMessage");
            var confirmBtn = this.FindControl<Button>("btnConfirm");

            // A control missing from the layout is skipped, so its text is not set.
            if (titleBlock != null) titleBlock.Text = title;
            if (messageBlock != null) messageBlock.Text = message;
            if (confirmBtn != null) confirmBtn.Content = confirmText;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The value passed to Close becomes the dialog result returned to whoever awaited
            // ShowDialog.
            Close(false);
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            Close(true);
        }
    }
}
