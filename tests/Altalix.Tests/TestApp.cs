using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Altalix.Core;
using Altalix.Core.Api;
using Altalix.Desktop;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Altalix.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Altalix.Tests;

/// <summary>
/// Starts the program's App headless, as Program does but for the platform, with a desktop
/// lifetime (so App picks its main window and open windows can be found), LocalApplicationData in
/// a new temporary folder, stubs/bin first on PATH, and the stand-in mail server on a free port.
/// </summary>
public static class TestApp
{
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    public static readonly string Temp = Directory.CreateTempSubdirectory("altalix-tests-").FullName;
    public static readonly string OpenedLog = Path.Combine(Temp, "opened.log");
    public static readonly HttpClient Http = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Temp, "data")).FullName);
        Environment.SetEnvironmentVariable("ALTALIX_OPENED_LOG", OpenedLog);

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "bin", "xdg-open")))
            root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        AppState.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        MailServerStub.Build(new[] { "--urls", AppState.BaseUrl }).StartAsync().GetAwaiter().GetResult();

        var builder = AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With<IStorageProviderFactory>(new PickedFiles());
        // The headless session sets the app up itself; this is the lifetime it hands the app.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Lifetime);
        return builder;
    }

    public static async Task Until(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("Waited for " + what);
            await Task.Delay(20);
        }
    }

    public static T Control<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new Exception($"{name} not found");

    public static void Type(this Window window, string box, string text) => window.Control<TextBox>(box).Text = text;

    /// <summary>
    /// Clicks the button with this name or, for buttons that have none, this caption.
    /// </summary>
    public static void Click(this Window window, string button) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Name == button || (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static string Status(this Window window) => window.Control<TextBlock>("StatusText").Text ?? "";

    public static T Open<T>() where T : Window => Lifetime.Windows.OfType<T>().LastOrDefault(w => w.IsVisible)
        ?? throw new Exception(typeof(T).Name + " is not open");

    /// <summary>
    /// Waits for a message box (a plain Window) to open, clicks the named button and returns the
    /// message.
    /// </summary>
    public static async Task<string> Answer(string button = "OK")
    {
        Window? dialog = null;
        await Until(() => (dialog = Lifetime.Windows.LastOrDefault(w => w.GetType() == typeof(Window) && w.IsVisible)) != null, "a message box");
        var box = dialog!;
        var text = box.GetLogicalDescendants().OfType<TextBlock>().First().Text ?? "";
        box.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !box.IsVisible, "the message box to close");
        return text;
    }

    public static IEnumerable<string> Opened() => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : Array.Empty<string>();

    public static string LinkIn(Mail mail, string pattern) => Regex.Match(mail.Text, pattern + @"\S*").Value;

    public static Mail LastMailTo(string email) => MailServerStub.Mails.Last(m => m.To == email);

    /// <summary>
    /// Registers an account through ApiClient, follows its verification link and marks it paid
    /// with the stand-in's test call, as asked.
    /// </summary>
    public static async Task<string> NewAccount(bool verified = true, bool paid = true)
    {
        var name = "u" + Guid.NewGuid().ToString("n").Substring(0, 10);
        await ApiClient.Register(name, name + "@example.test", "secret1");
        if (verified)
            (await Http.GetAsync(LinkIn(LastMailTo(name + "@example.test"), "http"))).EnsureSuccessStatusCode();
        if (paid)
            (await Http.PostAsync(AppState.BaseUrl + "/test/mark-paid",
                new StringContent($"{{\"username\":\"{name}\"}}", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        return name;
    }

    /// <summary>
    /// Logs in through the login window and answers the dashboard it opens.
    /// </summary>
    public static async Task<DashboardWindow> LogIn(string name)
    {
        var before = Lifetime.Windows.OfType<DashboardWindow>().Count();
        var login = new MainWindow();
        login.Show();
        login.Type("UsernameBox", name);
        login.Type("PasswordBox", "secret1");
        login.Click("Login");
        await Until(() => Lifetime.Windows.OfType<DashboardWindow>().Count() > before, "the dashboard");
        return Lifetime.Windows.OfType<DashboardWindow>().Last();
    }
}

/// <summary>
/// Sends a message through the dashboard's Send window and waits for the window to close.
/// </summary>
public static class Compose
{
    public static async Task Send(DashboardWindow dashboard, string to, string subject, string body, string? attachment = null)
    {
        dashboard.Click("SendButton");
        var send = TestApp.Open<SendWindow>();
        send.Type("ToEmailBox", to);
        send.Type("SubjectBox", subject);
        send.Type("BodyBox", body);
        if (attachment != null)
        {
            PickedFiles.Next = attachment;
            send.Click("BrowseButton");
            await TestApp.Until(() => send.Status().StartsWith("Attachment selected"), "the attachment");
        }
        send.Click("SendButton");
        await TestApp.Until(() => !send.IsVisible, "the send window to close");
    }
}

/// <summary>
/// Stands in for the platform's file dialogs, which can't be driven headless: the next dialog
/// answers the path in Next, or is cancelled when it is null. Avalonia lets no user code implement
/// its storage types, so they are answered through DispatchProxy.
/// </summary>
public class PickedFiles : DispatchProxy, IStorageProviderFactory
{
    public static string? Next;
    private string _path = "";

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, PickedFiles>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case "get_Name": return Path.GetFileName(_path);
            case "get_Path": return new Uri(_path);
            case "Dispose": return null;
            case "get_CanOpen": case "get_CanSave": return true;
        }

        IStorageFile? file = null;
        if (Next != null)
        {
            file = Create<IStorageFile, PickedFiles>();
            ((PickedFiles)(object)file)._path = Next;
            Next = null;
        }

        return method.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(file == null ? Array.Empty<IStorageFile>() : new[] { file }),
            "SaveFilePickerAsync" => Task.FromResult(file),
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
