/*
 * Drives the account windows headlessly against MailServerStub, run in the same process. Each test
 * fills boxes by name and clicks buttons, then awaits Until on the status text. After that it
 * checks the stub's recorded mails, the pages opened or the session state. The stub's state is
 * static for the whole run, so tests make fresh accounts and compare counts taken before each
 * action.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Altalix.Core;
using Altalix.Core.Api;
using Altalix.Core.Storage;
using Altalix.Desktop;
using Xunit;
using static Altalix.Tests.TestApp;

namespace Altalix.Tests;

public class AccountTests
{
    /// <summary>
    /// The cast needs a solid-color brush on StatusText; with any other brush, or none, this throws
    /// and the test fails.
    /// </summary>
    private static Color StatusColor(Avalonia.Controls.Window window) =>
        ((ISolidColorBrush)window.Control<Avalonia.Controls.TextBlock>("StatusText").Foreground!).Color;

    private static void Fill(RegisterWindow window, string username, string email, string password = "secret1", string? confirm = null)
    {
        window.Type("UsernameBox", username);
        window.Type("EmailBox", email);
        window.Type("PasswordBox", password);
        // confirm defaults to the password, so the two differ only when a caller passes it.
        window.Type("ConfirmPasswordBox", confirm ?? password);
    }

    [AvaloniaFact]
    public async Task Create_account_checks_its_fields_registers_and_opens_checkout()
    {
        var login = new MainWindow();
        login.Show();
        login.Click("Create Account");
        var register = Open<RegisterWindow>();
        // The login window is only hidden, and BackButton shows it again below.
        Assert.False(login.IsVisible);

        // A fresh name each run, since the stub's accounts outlive each test: r followed by 10 hex
        // digits, 11 characters in all.
        var name = "r" + Guid.NewGuid().ToString("n").Substring(0, 10);
        var email = name + "@example.test";
        foreach (var (user, mail, password, confirm, message) in new[]
        {
            ("ab", email, "secret1", "secret1", "Username must be at least 3 characters long."),
            (name, "no-at.example", "secret1", "secret1", "Please enter a valid email address."),
            (name, "no-dot@example", "secret1", "secret1", "Please enter a valid email address."),
            (name, email, "12345", "12345", "Password must be at least 6 characters long."),
            (name, email, "secret1", "secret2", "Password and confirm password do not match.")
        })
        {
            Fill(register, user, mail, password, confirm);
            register.Click("RegisterButton");
            await Until(() => register.Status() == message, message);
            Assert.Equal(Color.Parse("#8B1E1E"), StatusColor(register));
        }
        // The stub records every mail it sends in Mails, and /api/register mails on success. Cases
        // one, four and five used this address, so no mail means none of them was registered.
        Assert.DoesNotContain(MailServerStub.Mails, m => m.To == email);

        // The count is taken before the click, so the later check sees a page opened by this
        // registration and not an earlier one.
        var opened = Opened().Count();
        Fill(register, name, email);
        register.Click("RegisterButton");
        await Until(() => register.Status().StartsWith("Registration completed."), "registration");
        Assert.Equal(Color.Parse("#1E6B34"), StatusColor(register));
        Assert.Equal("Verify your Altalix account", LastMailTo(email).Subject);
        await Until(() => Opened().Count() > opened, "the checkout page");
        // The stub builds this URL from the request's scheme and host, so this holds only while
        // AppState.BaseUrl is exactly that root with no trailing slash.
        Assert.StartsWith(AppState.BaseUrl + "/checkout/", Opened().Last());

        Fill(register, name, "other-" + email);
        register.Click("RegisterButton");
        // The stub's 409 text with the status appended by ApiClient.ReadAsync.
        await Until(() => register.Status() == "Username is already taken. (409)", "the server's refusal");

        register.Click("BackButton");
        Assert.False(register.IsVisible);
        Assert.True(login.IsVisible);
        login.Close();
    }

    [AvaloniaFact]
    public async Task Checkout_only_opens_the_checkout_page_for_the_typed_account()
    {
        var name = await NewAccount(verified: false, paid: false);
        var register = new RegisterWindow();
        register.Show();

        register.Type("UsernameBox", "ab");
        register.Click("CheckoutOnlyButton");
        await Until(() => register.Status() == "Username must be at least 3 characters long.", "the username rule");

        var opened = Opened().Count();
        register.Type("UsernameBox", name);
        register.Type("EmailBox", name + "@example.test");
        register.Click("CheckoutOnlyButton");
        await Until(() => register.Status() == "Stripe checkout opened in your browser.", "checkout");
        await Until(() => Opened().Count() > opened, "the checkout page");
        // The stub's checkout page names the account, and checkout answers 404 unless username and
        // email belong to one account, so this confirms which pair was sent.
        Assert.Contains(name, await Http.GetStringAsync(Opened().Last()));
        register.Close();
    }

    [AvaloniaFact]
    public async Task Forgot_password_sends_a_reset_link_to_a_known_address()
    {
        var name = await NewAccount(verified: false, paid: false);
        var forgot = new ForgotPasswordWindow();
        forgot.Show();

        forgot.Click("SendButton");
        await Until(() => forgot.Status() == "Email is required.", "the blank email");

        forgot.Type("EmailBox", "nobody@example.test");
        forgot.Click("SendButton");
        await Until(() => forgot.Status() == "No account is registered with this email. (404)", "the server's refusal");

        forgot.Type("EmailBox", name + "@example.test");
        forgot.Click("SendButton");
        await Until(() => forgot.Status() == "Reset link sent successfully.", "the reset link");
        Assert.Contains("/reset/", LinkIn(LastMailTo(name + "@example.test"), "http"));
        forgot.Close();
    }

    [AvaloniaFact]
    public async Task Login_refuses_wrong_passwords_unverified_and_unpaid_accounts_and_opens_the_dashboard_when_paid()
    {
        var login = new MainWindow();
        login.Show();
        async Task<string> Try(string name, string password)
        {
            login.Type("UsernameBox", name);
            login.Type("PasswordBox", password);
            login.Click("Login");
            return await Answer();
        }

        var unverified = await NewAccount(verified: false, paid: false);
        // A 401 from /api/login makes ApiClient.Login return false instead of throwing.
        Assert.Equal("Login failed.", await Try(unverified, "wrong-password"));

        // The stub's login doesn't check verification, so a session opens and the window itself
        // refuses and ends it.
        Assert.StartsWith("Your account is not verified yet.", await Try(unverified, "secret1"));
        await Until(() => !AppState.LoggedIn, "the session to end");
        // After Logout the token is empty, so the request carries no Authorization header, the
        // stub answers 401, and ReadAsync throws.
        await Assert.ThrowsAnyAsync<Exception>(ApiClient.GetBillingStatus);

        var unpaid = await NewAccount(verified: true, paid: false);
        var opened = Opened().Count();
        Assert.Equal("Your subscription is inactive. Redirecting to renewal...", await Try(unpaid, "secret1"));
        await Until(() => Opened().Count() > opened && !AppState.LoggedIn, "checkout and the session's end");
        Assert.StartsWith(AppState.BaseUrl + "/checkout/", Opened().Last());
        login.Close();

        var paid = await NewAccount();
        var dashboard = await LogIn(paid);
        Assert.True(dashboard.IsVisible);
        Assert.DoesNotContain(Lifetime.Windows, w => w is MainWindow && w.IsVisible);
        // This call needs a session and runs on the one LogIn left open; a match shows the
        // published key is the one KeyStore saved.
        var (_, published) = await ApiClient.GetKyberKeyByEmail(paid + "@example.test");
        Assert.Equal(Convert.ToBase64String(KeyStore.LoadKyberPublicKey()), published);
    }
}
