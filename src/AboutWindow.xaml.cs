/*
 * Fills the about dialog's text fields in code and focuses the Close button once the window has
 * loaded. The website button goes through the replaceable OpenExternal launcher and shows a
 * warning when the launch does not succeed.
 */
using System;
using System.Windows;
using System.Windows.Automation;

namespace TalnoLor;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Indirected so a unit test can inject a throwing or recording launcher without
    /// ever spawning a real browser; production uses <see cref="WindowsUrlLauncher"/>.
    /// </summary>
    internal Func<string, UrlLaunchResult> OpenExternal { get; set; }
        = url => WindowsUrlLauncher.Open(url);

    public AboutWindow()
    {
        // Must run first, because the named elements assigned below are created here.
        InitializeComponent();
        ProductText.Text = "RTLStation 2026.3";
        DescriptionText.Text = "RTLStation is a Windows desktop RTL IDE for Verilog, SystemVerilog and VHDL: a professional HDL editor with real-time static analysis and project-aware development tools, working fully offline.";
        VersionText.Text = "1.0.74";
        EditionText.Text = "BETA Free";
        VerilogText.Text = "IEEE 1364-2005 - design-time syntax & semantic checks";
        SvText.Text = "IEEE 1800-2023 - design-time syntax & semantic checks";
        VhdlText.Text = "Limited structural checks only (no VHDL semantic analysis)";
        LicenseNameText.Text = "RTLStation Beta Software License Agreement";
        AutomationProperties.SetName(LicenseNameText, "RTLStation license name");
        WebsiteText.Text = "habakasemiconductor.com";
        // The tooltip shows the full https address, while the visible text shows only the host.
        WebsiteLinkButton.ToolTip = "https://habakasemiconductor.com";
        AutomationProperties.SetName(WebsiteLinkButton, "Open habakasemiconductor.com in your web browser");
        // Focus is deferred to Loaded because the button cannot take keyboard focus before the
        // window is shown.
        Loaded += (_, _) => CloseButton.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void WebsiteLink_Click(object sender, RoutedEventArgs e)
    {
        const string url = "https://habakasemiconductor.com";
        // Any result other than Success triggers the warning, such as InvalidUri or LaunchFailed
        // from the default launcher.
        if (OpenExternal(url) is not UrlLaunchResult.Success)
            RtlMessageBox.Show(this,
                $"Could not open {url} in your web browser.\n\nOpen the address in a browser yourself.",
                "Open Website", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Passes this window to the viewer together with the License document kind.
    /// </summary>
    private void ViewLicense_Click(object sender, RoutedEventArgs e)
        => DocumentViewerWindow.Show(this, AppDocumentKind.License);
}
