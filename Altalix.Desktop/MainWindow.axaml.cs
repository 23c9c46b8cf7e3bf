/*
 * Login window flow: reads the entered credentials, logs in through ApiClient, then admits the
 * account only if its billing status is verified and active. An unverified account is logged out.
 * An inactive one is sent to a checkout page in the browser and logged out. An admitted account
 * publishes its stored Kyber public key and opens the dashboard. The register and forgot-password
 * windows replace this one while open, and every message goes through a modal dialog this window
 * owns.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Altalix.Core.Api;
using Altalix.Core.Storage;
using System.Diagnostics;
using System;
using System.Threading.Tasks;


namespace Altalix.Desktop
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each failed check shows a message and returns, so a step runs only after all earlier
        /// checks passed; any exception in the chain is caught below and its message is shown.
        /// </summary>
        private async void OnLoginClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The username is trimmed but the password is taken as typed; a missing control or
                // null text becomes an empty string, which the checks below reject.
                var username = this.FindControl<TextBox>("UsernameBox")?.Text?.Trim() ?? "";
                var password = this.FindControl<TextBox>("PasswordBox")?.Text ?? "";

                if (string.IsNullOrWhiteSpace(username))
                {
                    await ShowMessage("Please enter your username.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    await ShowMessage("Please enter your password.");
                    return;
                }

                var loginOk = await ApiClient.Login(username, password);
                if (!loginOk)
                {
                    await ShowMessage("Login failed.");
                    return;
                }

                // Verification is tested before activity, so an unverified account never reaches
                // checkout.
                var billing = await ApiClient.GetBillingStatus();
                if (!billing.IsVerified)
                {
                    await ShowMessage("Your account is not verified yet. Please verify your email first before logging in.");
                    await ApiClient.Logout();
                    return;
                }
                if (!billing.IsActive)
                {
                    await ShowMessage("Your subscription is inactive. Redirecting to renewal...");

                    // Creating a checkout session needs an email, so without one the session is
                    // ended instead.
                    if (string.IsNullOrWhiteSpace(Altalix.Core.AppState.Email))
                    {
                        await ShowMessage("Unable to determine your email. Please log in again.");
                        await ApiClient.Logout();
                        return;
                    }

                    var checkoutUrl = await ApiClient.CreateCheckoutSession(
                        Altalix.Core.AppState.Username,
                        Altalix.Core.AppState.Email
                    );

                    // UseShellExecute makes the operating system open the returned URL with its
                    // default handler.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = checkoutUrl,
                        UseShellExecute = true
                    });

                    // The session ends after the browser is opened, so an inactive account never
                    // stays logged in.
                    await ApiClient.Logout();
                    return;
                }

                // The stored public key bytes are sent as Base64 before the dashboard opens.
                var kyberPublicBase64 = Convert.ToBase64String(KeyStore.LoadKyberPublicKey());
                await ApiClient.PublishKyberKey(kyberPublicBase64);

                new DashboardWindow().Show();
                Close();
            }
            catch (Exception ex)
            {
                await ShowMessage("Error: " + ex.Message);
            }
        }


        private void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            var win = new RegisterWindow();
            // The main window stays hidden while registration is open and is shown again however
            // that window closes.
            win.Closed += (_, __) => Show();
            win.Show();
            Hide();
        }

        private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            var win = new ForgotPasswordWindow();
            win.Closed += (_, __) => Show();
            win.Show();
            Hide();
        }

        private async Task ShowMessage(string message)
        {
            using var icon = Avalonia.Platform.AssetLoader.Open(new Uri("avares://Altalix.Desktop/Assets/Altalix-ICO.ico"));
            var dialog = new Window
            {
                Width = 360,
                Height = 180,
                Title = "Altalix",
                Icon = new WindowIcon(icon),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brush.Parse("#F8FCF5")
            };

            var closeButton = new Button
            {
                Content = "OK",
                Width = 90,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Background = Avalonia.Media.Brush.Parse("#0E7C66"),
                Foreground = Avalonia.Media.Brushes.White
            };

            closeButton.Click += (_, __) => dialog.Close();

            dialog.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = Avalonia.Media.Brush.Parse("#333333")
                    },
                    closeButton
                }
            };

            // The dialog appears only while this window is visible; otherwise the message is
            // dropped and the task completes at once.
            if (IsVisible)
                await dialog.ShowDialog(this);
        }
    }
}
