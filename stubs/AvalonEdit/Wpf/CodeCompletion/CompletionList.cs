// Stand-in for AvalonEdit's CompletionList (no registry here serves AvalonEdit): a list box of the entries,
// the first one that starts with the typed text selected.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>The list box the completion list shows its entries in.</summary>
public class CompletionListBox : ListBox
{
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is ListBoxItem container && item is ICompletionData data)
        {
            container.Content = data.Content;
            container.ToolTip = data.Description;
        }
    }
}

/// <summary>The entries of a completion window.</summary>
public class CompletionList : Control
{
    private readonly ObservableCollection<ICompletionData> _data = new();

    public CompletionList()
    {
        ListBox = new CompletionListBox { ItemsSource = _data };
        ListBox.MouseDoubleClick += (_, e) => { RequestInsertion(e); e.Handled = true; };
        AddVisualChild(ListBox);
        AddLogicalChild(ListBox);
    }

    public IList<ICompletionData> CompletionData => _data;

    public CompletionListBox ListBox { get; }

    public ICompletionData? SelectedItem => ListBox.SelectedItem as ICompletionData;

    /// <summary>Raised when the user chose the selected entry.</summary>
    public event EventHandler? InsertionRequested;

    /// <summary>Selects the best entry for the typed text: the first whose text starts with it, else the first.</summary>
    public void SelectItem(string text)
    {
        var match = _data.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.Ordinal))
            ?? _data.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            ?? _data.FirstOrDefault();
        ListBox.SelectedItem = match;
        if (match != null) ListBox.ScrollIntoView(match);
    }

    public void RequestInsertion(EventArgs e) => InsertionRequested?.Invoke(this, e);

    /// <summary>Moves the selection for the keys a completion list takes from the editor.</summary>
    internal void HandleKey(KeyEventArgs e)
    {
        int count = _data.Count;
        if (count == 0) return;
        switch (e.Key)
        {
            case Key.Down: ListBox.SelectedIndex = Math.Min(count - 1, ListBox.SelectedIndex + 1); break;
            case Key.Up: ListBox.SelectedIndex = Math.Max(0, ListBox.SelectedIndex - 1); break;
            case Key.PageDown: ListBox.SelectedIndex = Math.Min(count - 1, ListBox.SelectedIndex + 8); break;
            case Key.PageUp: ListBox.SelectedIndex = Math.Max(0, ListBox.SelectedIndex - 8); break;
            case Key.Enter:
            case Key.Tab:
                RequestInsertion(e);
                break;
            default:
                return;
        }
        if (ListBox.SelectedItem != null) ListBox.ScrollIntoView(ListBox.SelectedItem);
        e.Handled = true;
    }

    protected override int VisualChildrenCount => 1;

    protected override System.Windows.Media.Visual GetVisualChild(int index) => ListBox;

    protected override Size MeasureOverride(Size constraint)
    {
        ListBox.Measure(constraint);
        return ListBox.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        ListBox.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
