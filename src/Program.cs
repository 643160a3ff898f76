/*
 * Entry point that starts VideoApp under Avalonia's classic desktop lifetime, forwarding
 * command-line arguments and returning its exit code.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using BriroNor.Tools.VideoRepair;
using System;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure<VideoApp>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
}
