using System;
using Avalonia;
using Altalix.Core;

namespace Altalix.Desktop
{
    internal class Program
    {
        /// <summary>
        /// ALTALIX_BASE_URL, when set, points the program at another mail server. The first
        /// argument, a token or secure link, opens once the dashboard is up.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            AppState.BaseUrl = Environment.GetEnvironmentVariable("ALTALIX_BASE_URL") ?? AppState.BaseUrl;
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
