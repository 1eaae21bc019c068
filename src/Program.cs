/*
 * Starts the Avalonia desktop app using App, platform detection and trace logging.
 */
using Avalonia;
using System;

namespace M350Remote;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
