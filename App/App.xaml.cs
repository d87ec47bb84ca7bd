using System.Windows;

namespace TalnoLor;

/// <summary>The start: creates the main window with the files named on the command line.</summary>
public partial class App : Application
{
    /// <summary>Why the application is shutting down, recorded by the main window.</summary>
    internal static string ShutdownReason { get; set; } = string.Empty;

    /// <summary>Whether the main window closed normally.</summary>
    internal static bool ShutdownWasNormal { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow { StartupOpen = StartupOpenRequest.Parse(e.Args) };
        MainWindow = window;
        window.Show();
    }
}
