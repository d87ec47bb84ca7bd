using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using TalnoLor.Logging;

namespace TalnoLor
{
    // The modal behind Help > Report a Problem... The primary action for the contact
    // address is to open the mail app with the address prefilled. Version and diagnostic
    // information can be copied, and the log folder can be opened.
    public partial class ReportProblemWindow : Window
    {
        private readonly MainWindow _main;

        /// <summary>
        /// The opener is a settable property so it can be replaced; by default it uses
        /// WindowsUrlLauncher.
        /// </summary>
        internal Func<string, UrlLaunchResult> OpenExternal { get; set; } = url => WindowsUrlLauncher.Open(url);

        internal ReportProblemWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;

            ChannelText.Text = SupportInfo.SupportChannelSentence + " Include the points below.";

            if (SupportInfo.HasSupportContact)
            {
                SupportEmailText.Text = "support@rtlstation.example";
                SupportEmailButton.ToolTip = "Open your email program to write to support@rtlstation.example";
                AutomationProperties.SetName(SupportEmailButton, "Email support@rtlstation.example");
            }
            else
            {
                // No support contact: hide the whole row rather than show a broken one;
                // the log and versions below remain the way to report.
                SupportAddressRow.Visibility = Visibility.Collapsed;
            }

            VersionText.Text = "RTLStation 2026.3 (v1.0.74)";
            LogInstructionsText.Text = BuildLogInstructions();

            // Default focus lands on Close, the safe non-mutating action.
            Loaded += (_, _) => CloseButton.Focus();
        }

        // Names the log a user should attach, using the logger's own file prefix
        // and the file this session is writing.
        private static string BuildLogInstructions()
        {
            string instructions = "Attach the newest log file from the log folder whose name matches the " +
                                  "session where the problem happened. RTLStation writes one file per " +
                                  $"session, named {FileAppLogger.FilePrefix} followed by the date and " +
                                  "time it started; a long session can continue into numbered parts " +
                                  "(.2, .3, ...) - include those too.";
            // An empty name means there is no current log file to name, so the extra line is left
            // out.
            string current = SupportInfo.CurrentLogFileName();
            if (current.Length > 0)
                instructions += "\n\nThis session is writing: " + current;
            return instructions;
        }

        private void CopyVersion_Click(object sender, RoutedEventArgs e)
            => ShowCopyResult(_main.TrySetClipboardText(SupportInfo.BuildVersionInformation()), "Version information");

        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
            => ShowCopyResult(_main.TrySetClipboardText(SupportInfo.BuildDiagnosticInformation()), "Diagnostic information");

        // OPEN, never COPY: the mail app opens a composer with the TO address prefilled.
        private void SupportEmail_Click(object sender, RoutedEventArgs e)
        {
            // Any result other than Success also prints the address as text, so the user can still
            // write the mail by hand.
            if (OpenExternal(SupportInfo.SupportMailto) != UrlLaunchResult.Success)
            {
                ActionStatusText.Text = "Could not open your email program. Send your report to "
                                        + "support@rtlstation.example from any email program.";
                ActionStatusText.Visibility = Visibility.Visible;
            }
        }

        private void ShowCopyResult(bool copied, string what)
        {
            // The copy actions and the email action share one status line, so the latest action's
            // message replaces the earlier one.
            ActionStatusText.Text = copied
                ? what + " copied. Paste it anywhere to read it before sending."
                : "Could not copy to the clipboard - it may be in use by another program.";
            ActionStatusText.Visibility = Visibility.Visible;
        }

        // OPEN the log folder, creating it first if nothing has logged yet.
        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = AppLog.Logger.LogDirectory;
            try
            {
                // Creating a folder that already exists does nothing. Any failure here is
                // swallowed.
                Directory.CreateDirectory(folder);
            }
            catch
            {
                // A folder that cannot be created shows up as a failed reveal below.
            }
            // This failure appears as a warning box owned by this window, not in the status line.
            if (WindowsFileExplorerService.RevealInExplorer(folder) != FileExplorerResult.Success)
                RtlMessageBox.Show(this, "Could not open the log folder:\n" + folder,
                                   "Open Log Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
