/*
 * Takes an email address, asks ApiClient.ForgotPassword to send a reset link, and shows progress,
 * success or the exception message in StatusText with a matching color, while Back simply closes
 * the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Altalix.Core.Api;

namespace Altalix.Desktop
{
    public partial class ForgotPasswordWindow : Window
    {
        public ForgotPasswordWindow()
        {
            InitializeComponent();
            SendButton.Click += Send_Click;
            BackButton.Click += Back_Click;
        }

        private async void Send_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while the request is awaited so it can't be sent twice; the finally
                // block turns it back on after success or failure.
                SendButton.IsEnabled = false;
                StatusText.Foreground = Avalonia.Media.Brush.Parse("#1F4E79");
                StatusText.Text = "Sending reset link...";

                var email = EmailBox.Text?.Trim() ?? "";

                // A blank address is thrown into the same catch path, so the user sees "Email is
                // required." in the error color.
                if (string.IsNullOrWhiteSpace(email))
                    throw new Exception("Email is required.");

                await ApiClient.ForgotPassword(email);

                StatusText.Foreground = Avalonia.Media.Brush.Parse("#1E6B34");
                StatusText.Text = "Reset link sent successfully.";
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Avalonia.Media.Brush.Parse("#8B1E1E");
                StatusText.Text = ex.Message;
            }
            finally
            {
                SendButton.IsEnabled = true;
            }
        }

        private void Back_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
