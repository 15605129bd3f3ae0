/*
 * Sets up the WinUI application: it fixes the default thread cultures to ru-RU, hooks unhandled
 * exceptions, and on launch picks a data directory before creating and activating the main window.
 * A fully qualified path after "--test-data-dir", taken from the process command line or else the
 * launch arguments, replaces the default folder and marks a test profile. A test profile skips
 * notification registration. The crash handler writes into whichever data directory is current.
 */
using CaseTracker.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using System.Globalization;

namespace CaseTracker.App;

public partial class App : Application
{
    public App()
    {
        // Set before InitializeComponent so threads with no explicitly set culture use ru-RU
        // formatting.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
        InitializeComponent();
        UnhandledException += HandleUnhandledException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        string[] commandLine = Environment.GetCommandLineArgs();
        // For "app.exe --test-data-dir C:\t" the index is 1, so C:\t is taken; a switch with no
        // following value falls back to the launch arguments.
        int switchIndex = Array.IndexOf(commandLine, "--test-data-dir");
        string? testDirectory = switchIndex >= 0 && switchIndex + 1 < commandLine.Length
            ? commandLine[switchIndex + 1]
            : args.Arguments.StartsWith(
                  "--test-data-dir ", StringComparison.Ordinal)
                ? args.Arguments["--test-data-dir ".Length..]
                    .Trim().Trim('"')
                : null;
        // Relative paths are ignored, leaving the default directory and a normal profile.
        if (testDirectory is not null
            && Path.IsPathFullyQualified(testDirectory))
        {
            DataDirectory = Path.GetFullPath(testDirectory);
            IsTestProfile = true;
        }
        MainWindow = new MainWindow();
        MainWindow.Activate();
        if (!IsTestProfile)
        {
            NotificationService.Register();
        }
    }

    private void HandleUnhandledException(
        object sender,
        Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
    {
        try
        {
            string directory = DataDirectory;
            Directory.CreateDirectory(directory);
            // Each crash overwrites the previous file; an IOException while writing is swallowed.
            File.WriteAllText(
                Path.Combine(directory,
                    "last-startup-error.txt"),
                DateTimeOffset.UtcNow.ToString("O") + Environment.NewLine
                + args.Exception.GetType().FullName + Environment.NewLine
                + args.Exception.StackTrace);
        }
        catch (IOException)
        {
        }
    }

    public static MainWindow MainWindow { get; private set; } = null!;
    public static bool IsTestProfile { get; private set; }
    /// <summary>
    /// Replaced in OnLaunched when a valid test directory is given.
    /// </summary>
    public static string DataDirectory { get; private set; } =
        Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "CaseTracker");
}
