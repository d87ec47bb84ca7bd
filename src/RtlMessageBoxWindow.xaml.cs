/*
 * Builds a right-to-left message dialog that offers MessageBox-style button choices. The
 * constructor sets the caption and message text, shows or hides a severity glyph, and wires the
 * buttons. Result starts as the value a plain dismissal should report and changes only when Answer
 * records an explicit click. For Yes/No dialogs, OnSourceInitialized greys the system-menu Close
 * item and OnClosing cancels every close request until Answer has run. PlaySeveritySound is a
 * separate static helper that plays the system sound for an icon.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalnoLor;

/// <summary>
/// Owned RTL message dialog with severity iconography and MessageBox-style buttons.
/// </summary>
public partial class RtlMessageBoxWindow : Window
{
    /// <summary>
    /// Kept so OnSourceInitialized and OnClosing can apply the Yes/No close rules after
    /// construction.
    /// </summary>
    private readonly MessageBoxButton _button;
    /// <summary>
    /// Set by Answer before it calls Close, which is what lets OnClosing allow a Yes/No dialog to
    /// close.
    /// </summary>
    private bool _answered;

    internal MessageBoxResult Result { get; private set; }

    internal RtlMessageBoxWindow(string message, string caption,
                                 MessageBoxImage icon, MessageBoxButton button,
                                 MessageBoxResult defaultResult, RtlDialogKind? kind)
    {
        InitializeComponent();

        _button = button;
        // Preset to the dismissal value so a close without a click handler still reports a
        // sensible answer; for example, OKCancel starts as Cancel.
        Result = DismissalResult(button);

        Width = Metrics.MessageDialogWidth;
        Title = caption;
        TitleText.Text = caption;
        MessageText.Text = message;
        AutomationProperties.SetName(MessageText, message);

        ApplySeverity(kind);
        ComposeButtons(button, defaultResult, kind);

        // "Error: Couldn't open the file" vs bare message for plain confirmations.
        string prefix = kind.HasValue ? RtlDialogPresentation.SeverityWord(kind.Value) : "";
        // With no kind the automation name is just the caption; otherwise the severity word and a
        // colon come before it.
        AutomationProperties.SetName(this, prefix.Length == 0 ? caption : prefix + ": " + caption);
    }

    /// <summary>Shows the glyph for the given kind; hides the icon when no kind is given.</summary>
    private void ApplySeverity(RtlDialogKind? kind)
    {
        if (!kind.HasValue)
        {
            SeverityIcon.Visibility = Visibility.Collapsed;
            return;
        }

        SeverityIcon.Data = Icons.Geometry(RtlDialogPresentation.IconGeometryKey(kind.Value));
        SeverityIcon.SetResourceReference(
            Shape.StrokeProperty, RtlDialogPresentation.IconBrushKey(kind.Value));
    }

    private void ComposeButtons(MessageBoxButton button, MessageBoxResult defaultResult,
                                RtlDialogKind? kind)
    {
        // OK and OKCancel use OK as the positive answer; every other value, YesNo and YesNoCancel
        // included, uses Yes.
        MessageBoxResult affirmative =
            button is MessageBoxButton.OK or MessageBoxButton.OKCancel
                ? MessageBoxResult.OK
                : MessageBoxResult.Yes;
        bool hasNegative = button is
            MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel;
        bool hasCancel = button is
            MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel;

        AffirmativeButton.Content = affirmative == MessageBoxResult.OK ? "OK" : "Yes";
        NegativeButton.Content = "No";
        CancelButton.Content = "Cancel";
        NegativeButton.Visibility = hasNegative ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = hasCancel ? Visibility.Visible : Visibility.Collapsed;

        // None means no preference, so the affirmative button becomes the default.
        MessageBoxResult effectiveDefault =
            defaultResult == MessageBoxResult.None ? affirmative : defaultResult;
        MessageBoxResult dismissal = DismissalResult(button);

        // For OK the affirmative answer equals the dismissal value, so it gets no handler and
        // closes as the IsCancel button with Result already OK.
        if (affirmative != dismissal)
            AffirmativeButton.Click += (_, _) => Answer(affirmative);
        if (hasNegative)
            NegativeButton.Click += (_, _) => Answer(MessageBoxResult.No);
        // Dismissal button is IsCancel — Esc and the title-bar close route to the same value.
        AffirmativeButton.IsCancel = affirmative == dismissal;
        // The Cancel button has no Click handler; it closes through IsCancel and leaves Result at
        // its preset Cancel.
        CancelButton.IsCancel = hasCancel;

        // Example: YesNo with a Cancel default has no Cancel button, so ButtonFor falls back to
        // the affirmative Yes button.
        Button defaultButton = ButtonFor(effectiveDefault, affirmative, hasNegative, hasCancel);
        AffirmativeButton.IsDefault = defaultButton == AffirmativeButton;
        NegativeButton.IsDefault = defaultButton == NegativeButton;
        CancelButton.IsDefault = defaultButton == CancelButton;
        ApplyEmphasis(defaultButton, kind);

        // Focus is deferred to Loaded, when the buttons are part of a live visual tree.
        Loaded += (_, _) => defaultButton.Focus();

        AutomationProperties.SetName(AffirmativeButton, Convert.ToString(AffirmativeButton.Content));
        AutomationProperties.SetName(NegativeButton, "No");
        AutomationProperties.SetName(CancelButton, "Cancel");
    }

    /// <summary>
    /// Emphasis follows the default button; the other buttons are secondary. A destructive
    /// kind styles the affirmative button as destructive.
    /// </summary>
    private void ApplyEmphasis(Button defaultButton, RtlDialogKind? kind)
    {
        defaultButton.Style = (Style)FindResource("DialogPrimaryButton");

        if (!ReferenceEquals(defaultButton, NegativeButton))
            NegativeButton.Style = (Style)FindResource("DialogSecondaryButton");
        if (!ReferenceEquals(defaultButton, CancelButton))
            CancelButton.Style = (Style)FindResource("DialogSecondaryButton");
        if (!ReferenceEquals(defaultButton, AffirmativeButton))
            AffirmativeButton.Style = (Style)FindResource("DialogSecondaryButton");

        // Runs after the secondary assignments, so a destructive kind overrides the affirmative
        // button's style even when that button is the default.
        if (RtlDialogPresentation.IsDestructive(kind))
            AffirmativeButton.Style = (Style)FindResource("DialogDestructiveButton");
    }

    private Button ButtonFor(MessageBoxResult result, MessageBoxResult affirmative,
                             bool hasNegative, bool hasCancel)
    {
        // The affirmative match is checked first, and a No or Cancel request whose button is
        // hidden falls back to the affirmative button.
        if (result == affirmative) return AffirmativeButton;
        if (result == MessageBoxResult.No && hasNegative) return NegativeButton;
        if (result == MessageBoxResult.Cancel && hasCancel) return CancelButton;
        return AffirmativeButton;
    }

    /// <summary>Result reported when the dialog closes without an explicit answer.</summary>
    private static MessageBoxResult DismissalResult(MessageBoxButton button) => button switch
    {
        MessageBoxButton.OK => MessageBoxResult.OK,
        MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel,
    };

    private void Answer(MessageBoxResult result)
    {
        Result = result;
        // Must be set before Close, otherwise OnClosing would cancel the close of a Yes/No dialog.
        _answered = true;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // A Yes/No dialog has its system-menu Close item greyed. Best-effort: a
        // greying failure must never block the dialog.
        if (_button == MessageBoxButton.YesNo)
        {
            try
            {
                // A zero handle skips the greying rather than passing an invalid window to the
                // native calls.
                IntPtr hWnd = new WindowInteropHelper(this).Handle;
                if (hWnd == IntPtr.Zero) return;
                // Passing false returns the window's own system menu for editing rather than
                // resetting it to the default.
                IntPtr hMenu = GetSystemMenu(hWnd, false);
                if (hMenu != IntPtr.Zero)
                    EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
            }
            catch { }
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A Yes/No dialog cannot be closed until the operator answers.
        if (_button == MessageBoxButton.YesNo && !_answered)
        {
            // This covers the title-bar close, Alt+F4 and any Close call that does not go through
            // Answer.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>Plays the system sound matching the icon. Best-effort; never throws.</summary>
    internal static void PlaySeveritySound(MessageBoxImage icon)
    {
        try
        {
            // Icon values outside these four, such as None, play no sound.
            switch (icon)
            {
                case MessageBoxImage.Error: SystemSounds.Hand.Play(); break;
                case MessageBoxImage.Warning: SystemSounds.Exclamation.Play(); break;
                case MessageBoxImage.Information: SystemSounds.Asterisk.Play(); break;
                case MessageBoxImage.Question: SystemSounds.Question.Play(); break;
            }
        }
        catch { /* audible cue is optional */ }
    }

    private const uint SC_CLOSE = 0xF060;
    private const uint MF_BYCOMMAND = 0x0;
    private const uint MF_GRAYED = 0x1;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
}
