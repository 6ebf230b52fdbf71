/*
 * Entry point: configures the Avalonia app with App, platform detection, trace logging and
 * ReactiveUI, then runs it under the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace lable_redo_v4
{
    internal sealed class Program
    {
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();
    }
}
