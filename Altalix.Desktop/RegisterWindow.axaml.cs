/*
 * Window behind a registration form whose two action handlers read the typed fields, validate them
 * with methods that throw on the first broken rule, then call the shared API client. One path
 * registers the account and then requests a checkout session; the other requests the session
 * alone. Each disables the three buttons while it runs, re-enables them in finally, and shows any
 * thrown message, whether from validation, the API or the URL check, in red in the status text.
 * The returned checkout address is checked before the operating system opens it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Altalix.Desktop
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Event handlers must be async void; RegisterAndGoToCheckoutAsync catches its own
        /// exceptions, so none reach the UI loop from here.
        /// </summary>
        private async void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            await RegisterAndGoToCheckoutAsync();
        }

        /// <summary>
        /// Skips account creation and the password checks: only username and email are validated
        /// before the session is requested.
        /// </summary>
        private async void OnCheckoutOnlyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SetBusy(true);
                SetStatus("Opening Stripe checkout...", "#1F4E79");

                string username = GetUsername();
                string email = GetEmail();

                ValidateUsername(username);
                ValidateEmail(email);

                var checkoutUrl = await Altalix.Core.Api.ApiClient.CreateCheckoutSession(username, email);
                OpenExternalUrl(checkoutUrl);

                SetStatus("Stripe checkout opened in your browser.", "#1E6B34");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, "#8B1E1E");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Register must finish before the session is requested, so a registration failure stops
        /// here and no browser opens. If Register succeeds but checkout fails, the account already
        /// exists and only the error is shown.
        /// </summary>
        private async System.Threading.Tasks.Task RegisterAndGoToCheckoutAsync()
        {
            try
            {
                SetBusy(true);
                SetStatus("Creating account...", "#1F4E79");

                string username = GetUsername();
                string email = GetEmail();
                string password = GetPassword();
                string confirmPassword = GetConfirmPassword();

                ValidateUsername(username);
                ValidateEmail(email);
                ValidatePassword(password, confirmPassword);

                await Altalix.Core.Api.ApiClient.Register(username, email, password);

                SetStatus("Account created successfully. Opening Stripe checkout...", "#1E6B34");

                var checkoutUrl = await Altalix.Core.Api.ApiClient.CreateCheckoutSession(username, email);
                OpenExternalUrl(checkoutUrl);

                SetStatus("Registration completed. Stripe checkout opened in your browser. After successful payment, please verify your email before logging in. Monthly subscription is required to keep access active.", "#1E6B34");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, "#8B1E1E");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// A missing control or null text yields an empty string, which the validators then reject
        /// as required.
        /// </summary>
        private string GetUsername()
        {
            var box = this.FindControl<TextBox>("UsernameBox");
            return box?.Text?.Trim() ?? "";
        }

        private string GetEmail()
        {
            var box = this.FindControl<TextBox>("EmailBox");
            return box?.Text?.Trim() ?? "";
        }

        /// <summary>
        /// Passwords are not trimmed, so leading or trailing spaces count toward the length rule
        /// and the match check.
        /// </summary>
        private string GetPassword()
        {
            var box = this.FindControl<TextBox>("PasswordBox");
            return box?.Text ?? "";
        }

        private string GetConfirmPassword()
        {
            var box = this.FindControl<TextBox>("ConfirmPasswordBox");
            return box?.Text ?? "";
        }

        /// <summary>
        /// Runs on the trimmed value, so " ab " becomes "ab" and fails the 3-character minimum.
        /// </summary>
        private void ValidateUsername(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new Exception("Username is required.");

            if (username.Length < 3)
                throw new Exception("Username must be at least 3 characters long.");
        }

        private void ValidateEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new Exception("Email is required.");

            // A loose check: "a@b." passes, since one @ and one dot anywhere in the string are
            // enough.
            if (!email.Contains("@") || !email.Contains("."))
                throw new Exception("Please enter a valid email address.");
        }

        private void ValidatePassword(string password, string confirmPassword)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new Exception("Password is required.");

            // Counts raw characters, spaces included: "     x" has six characters and is not all
            // whitespace, so it passes.
            if (password.Length < 6)
                throw new Exception("Password must be at least 6 characters long.");

            if (password != confirmPassword)
                throw new Exception("Password and confirm password do not match.");
        }

        /// <summary>
        /// Buttons not found by name are skipped rather than causing an error.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            var registerButton = this.FindControl<Button>("RegisterButton");
            var checkoutOnlyButton = this.FindControl<Button>("CheckoutOnlyButton");
            var backButton = this.FindControl<Button>("BackButton");

            if (registerButton != null)
                registerButton.IsEnabled = !isBusy;

            if (checkoutOnlyButton != null)
                checkoutOnlyButton.IsEnabled = !isBusy;

            if (backButton != null)
                backButton.IsEnabled = !isBusy;
        }

        /// <summary>
        /// If StatusText is absent the message is silently dropped; otherwise Brush.Parse turns the
        /// hex string into the text colour.
        /// </summary>
        private void SetStatus(string message, string hexColor)
        {
            var statusText = this.FindControl<TextBlock>("StatusText");
            if (statusText == null)
                return;

            statusText.Text = message;
            statusText.Foreground = Avalonia.Media.Brush.Parse(hexColor);
        }

        private void OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new Exception("Stripe checkout URL was not returned by the server.");

            // Only absolute http or https addresses pass, so a file path or other scheme is
            // rejected before anything is launched.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new Exception("Stripe checkout URL returned by the server is not a valid web address.");

            // UseShellExecute hands the address to the operating system, which opens it with the
            // default handler for web links.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(psi);
        }
    }
}
