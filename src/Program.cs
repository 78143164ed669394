/*
 * Starts the desktop app by configuring Avalonia for App and running it under the classic desktop
 * lifetime with the command-line arguments.
 */
using Avalonia;
using System;

namespace TDDiagnostics;

/// <summary>
/// Entry point. Builds the Avalonia application.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The UI thread must be single-threaded apartment on Windows for COM-backed features such as
    /// the clipboard and drag-and-drop.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .WithInterFont()
                     .LogToTrace();
}
