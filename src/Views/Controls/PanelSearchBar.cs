using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalnoLor.Views.Controls;

/// <summary>The find box a side panel shows above its list: a query field that opens, closes and reports each edit.</summary>
internal sealed class PanelSearchBar : Border
{
    private readonly TextBox _queryBox = new() { MinWidth = 80 };
    private string _searchTargetName = "";

    public PanelSearchBar()
    {
        var close = new Button { Content = "x", Padding = new Thickness(4, 0, 4, 0) };
        AutomationProperties.SetName(close, "Close search");
        close.Click += (_, _) => Dismiss();
        DockPanel.SetDock(close, Dock.Right);

        var row = new DockPanel();
        row.Children.Add(close);
        row.Children.Add(_queryBox);
        Child = row;
        Visibility = Visibility.Collapsed;

        _queryBox.TextChanged += (_, _) => QueryChanged?.Invoke(this, EventArgs.Empty);
        _queryBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Dismiss();
                e.Handled = true;
            }
        };
    }

    /// <summary>Raised after each edit of the query, and when closing clears it.</summary>
    public event EventHandler? QueryChanged;

    /// <summary>Raised when the user closes the bar (Escape or the close button).</summary>
    public event EventHandler? Dismissed;

    public bool IsOpen => Visibility == Visibility.Visible;

    public string Query => _queryBox.Text;

    public bool HasQuery => !string.IsNullOrWhiteSpace(_queryBox.Text);

    /// <summary>What is searched ("console output"): names the query field for screen readers.</summary>
    public string SearchTargetName
    {
        get => _searchTargetName;
        set
        {
            _searchTargetName = value ?? "";
            AutomationProperties.SetName(_queryBox, "Search " + _searchTargetName);
        }
    }

    public void Open() => Visibility = Visibility.Visible;

    /// <summary>Hides the bar and clears its query (the panel's filter goes with it).</summary>
    public void Close()
    {
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        if (_queryBox.Text.Length > 0) _queryBox.Text = "";
    }

    public void Toggle()
    {
        if (IsOpen) Close();
        else
        {
            Open();
            FocusQuery();
        }
    }

    public void FocusQuery()
    {
        _queryBox.Focus();
        _queryBox.SelectAll();
    }

    private void Dismiss()
    {
        Close();
        Dismissed?.Invoke(this, EventArgs.Empty);
    }
}
