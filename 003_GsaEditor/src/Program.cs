/*
 * Entry point that configures Avalonia with platform detection, the Inter font and trace logging,
 * then runs the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace GsaEditor;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
