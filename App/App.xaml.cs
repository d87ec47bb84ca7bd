using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace TalnoLor;

/// <summary>The start: creates the main window with the files named on the command line, or hands them to the running instance.</summary>
public partial class App : Application
{
    private const string InstanceName = "TalnoLor.RTLStation";
    private Mutex? _instanceMutex;

    /// <summary>Why the application is shutting down, recorded by the main window.</summary>
    internal static string ShutdownReason { get; set; } = string.Empty;

    /// <summary>Whether the main window closed normally.</summary>
    internal static bool ShutdownWasNormal { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instanceMutex = new Mutex(true, InstanceName, out bool firstInstance);
        if (!firstInstance && ForwardToRunningInstance(e.Args))
        {
            Shutdown();
            return;
        }

        var window = new MainWindow { StartupOpen = StartupOpenRequest.Parse(e.Args) };
        MainWindow = window;
        window.Show();
        if (firstInstance)
            _ = ListenForForwardedArgumentsAsync(window);
    }

    // A second launch sends its arguments, one per line, to the running instance.
    private static bool ForwardToRunningInstance(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe);
            foreach (string arg in args)
                writer.WriteLine(arg);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            return false;
        }
    }

    // The running instance opens what each later launch sends it.
    private static async Task ListenForForwardedArgumentsAsync(MainWindow window)
    {
        while (true)
        {
            using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In);
            await pipe.WaitForConnectionAsync();
            using var reader = new StreamReader(pipe);
            var args = new List<string>();
            while (await reader.ReadLineAsync() is { } line)
                args.Add(line);
            window.HandleForwardedOpenRequest(args.ToArray());
        }
    }
}
