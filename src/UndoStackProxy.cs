using System.ComponentModel;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor;

/// <summary>The undo state of the active tab's document, for the toolbar: follows whichever undo stack is attached.</summary>
internal sealed class UndoStackProxy : INotifyPropertyChanged
{
    private UndoStack? _stack;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal bool CanUndo => _stack?.CanUndo ?? false;

    internal bool CanRedo => _stack?.CanRedo ?? false;

    /// <summary>Follows <paramref name="stack"/> from now on (null: nothing to undo).</summary>
    internal void Attach(UndoStack? stack)
    {
        if (ReferenceEquals(_stack, stack))
        {
            return;
        }
        if (_stack != null)
        {
            _stack.PropertyChanged -= OnStackChanged;
        }
        _stack = stack;
        if (_stack != null)
        {
            _stack.PropertyChanged += OnStackChanged;
        }
        Raise();
    }

    private void OnStackChanged(object? sender, PropertyChangedEventArgs e) => Raise();

    private void Raise()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
    }
}
