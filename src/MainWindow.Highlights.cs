/*
 * Lets the editor's context menu colour text in the active document: the selection, else the
 * symbol at the menu's offset, once or at each whole-word occurrence. Each tab keeps its
 * highlights in ManualHighlights, attached to its document so ranges follow edits. A single
 * colorizer among the editor's line transformers shows the active tab's set. Removal works by
 * overlap, so clearing at a target drops any highlight touching it. Each change that can alter
 * what is drawn ends with a redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalnoLor.Editor;

namespace TalnoLor;

public partial class MainWindow
{
    // ── Manual highlights: the editor menu colours the symbol (or selection) at the menu's offset,
    // one occurrence or all of them; each tab keeps its own highlights. ──

    private void InitHighlightColorizer()
    {
        // One colorizer serves all tabs. SyncHighlightsForActiveTab swaps in each tab's set as it
        // becomes active.
        _highlightColorizer = new HighlightColorizer();
        Editor.TextArea.TextView.LineTransformers.Add(_highlightColorizer);
    }

    /// <summary>Shows the active tab's highlights, following its document's edits.</summary>
    private void SyncHighlightsForActiveTab()
    {
        if (_highlightColorizer == null || _activeTab is not { IsTextDocument: true } tab)
            return;
        // Attaching to the document keeps the stored ranges in place as the text is edited.
        tab.ManualHighlights.Attach(tab.Document);
        _highlightColorizer.SetHighlights(tab.ManualHighlights);
        Editor.TextArea.TextView.Redraw();
    }

    /// <summary>The text the highlight commands act on: the selection, else the symbol at the menu's offset.</summary>
    private string GetHighlightTarget() => HighlightTargetRange() is { } range
        ? Editor.Document.GetText(range.Start, range.Length) : "";

    private (int Start, int Length)? HighlightTargetRange()
    {
        if (_activeTab is not { IsTextDocument: true } tab)
            return null;
        // A selection takes precedence over the symbol under the menu's offset.
        if (Editor.SelectionLength > 0)
            return (Editor.SelectionStart, Editor.SelectionLength);
        return SymbolTokenAt(tab, _contextMenuOffset) is { } token ? (token.StartOffset, token.Length) : null;
    }

    /// <summary>Every occurrence of the target text as a whole word, in the active document.</summary>
    private List<(int Start, int Length)> HighlightTargetOccurrences()
    {
        var found = new List<(int, int)>();
        string target = GetHighlightTarget();
        if (target.Length == 0)
            return found;
        string text = Editor.Document.Text;
        // Each search resumes after the end of the last hit, so overlapping matches are not tried.
        // For example, 'aa' in 'aaa' is tried only at 0, then fails the word test because text[2]
        // is a word character.
        for (int at = text.IndexOf(target, StringComparison.Ordinal); at >= 0;
             at = text.IndexOf(target, at + target.Length, StringComparison.Ordinal))
        {
            // Underscore and $ count as word characters, so 'x' is not found inside 'x_1' or '$x'.
            bool startsWord = at == 0 || !IsWordChar(text[at - 1]);
            int end = at + target.Length;
            bool endsWord = end == text.Length || !IsWordChar(text[end]);
            if (startsWord && endsWord)
                found.Add((at, target.Length));
        }
        return found;

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '$';
    }

    private void HighlightThisOccurrence(Color color)
    {
        if (HighlightTargetRange() is not { } range || _activeTab == null)
            return;
        _activeTab.ManualHighlights.Add(range.Start, range.Length, color);
        Editor.TextArea.TextView.Redraw();
    }

    private void HighlightAllOccurrences(Color color)
    {
        if (_activeTab == null)
            return;
        // The selected range itself is skipped when it is not a whole word, for example part of a
        // longer identifier.
        foreach (var (start, length) in HighlightTargetOccurrences())
            _activeTab.ManualHighlights.Add(start, length, color);
        Editor.TextArea.TextView.Redraw();
    }

    private bool HasHighlightAtTarget() =>
        _activeTab != null && HighlightTargetRange() is { } range
        && _activeTab.ManualHighlights.FindOverlapping(range.Start, range.Length).Any();

    private void ClearHighlightAt()
    {
        if (HighlightTargetRange() is not { } range || _activeTab == null)
            return;
        // The view is redrawn only when something was removed.
        if (_activeTab.ManualHighlights.RemoveOverlapping(range.Start, range.Length))
            Editor.TextArea.TextView.Redraw();
    }

    private void ClearHighlightOnAllOccurrences()
    {
        if (_activeTab == null)
            return;
        // Clears any highlight overlapping an occurrence, including one that extends beyond it.
        foreach (var (start, length) in HighlightTargetOccurrences())
            _activeTab.ManualHighlights.RemoveOverlapping(start, length);
        Editor.TextArea.TextView.Redraw();
    }

    private void ClearHighlights()
    {
        if (_activeTab == null)
            return;
        _activeTab.ManualHighlights.Clear();
        Editor.TextArea.TextView.Redraw();
    }

    /// <summary>A submenu with one entry per highlight colour, each with its swatch.</summary>
    private MenuItem MakeColorSubmenu(string header, Action<Color> apply)
    {
        var sub = new MenuItem { Header = header };
        foreach (var (name, color) in HighlightColors)
        {
            // Each item's click handler applies the colour of its own row.
            var clr = color;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(MakeMenuColorSwatch(clr));
            row.Children.Add(new TextBlock { Text = name });
            var item = new MenuItem { Header = row };
            item.Click += (_, _) => apply(clr);
            sub.Items.Add(item);
        }
        return sub;
    }

    private static Border MakeMenuColorSwatch(Color color) => new()
    {
        Width = 12,
        Height = 12,
        Margin = new Thickness(0, 0, 6, 0),
        Background = new SolidColorBrush(color),
        BorderBrush = Brushes.Gray,
        BorderThickness = new Thickness(1),
    };
}
