// Stand-in for AvalonEdit's UndoStack: operations grouped into undo steps.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>An operation that can be undone and redone.</summary>
public interface IUndoableOperation
{
    void Undo();
    void Redo();
}

/// <summary>The undo and redo history of a document.</summary>
public sealed class UndoStack : System.ComponentModel.INotifyPropertyChanged
{
    private readonly List<Step> _undo = new();
    private readonly List<Step> _redo = new();
    private Step? _open;
    private int _openDepth;
    private bool _replaying;

    /// <summary>Raised when <see cref="CanUndo"/> or <see cref="CanRedo"/> may have changed.</summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The descriptor of the step that Undo would undo.</summary>
    public object? LastGroupDescriptor => _undo.Count > 0 ? _undo[^1].Descriptor : null;

    public void Push(IUndoableOperation operation)
    {
        if (_replaying) return;
        _redo.Clear();
        if (_open is not null) _open.Operations.Add(operation);
        else _undo.Add(new Step(null, [operation]));
        Notify();
    }

    public void Undo()
    {
        if (!CanUndo) return;
        Step step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Replay(() => { for (int i = step.Operations.Count - 1; i >= 0; i--) step.Operations[i].Undo(); });
        _redo.Add(step);
        Notify();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        Step step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Replay(() => { foreach (IUndoableOperation op in step.Operations) op.Redo(); });
        _undo.Add(step);
        Notify();
    }

    public void ClearAll()
    {
        _undo.Clear();
        _redo.Clear();
        Notify();
    }

    public void StartUndoGroup(object? descriptor)
    {
        if (_openDepth++ == 0) _open = new Step(descriptor, new List<IUndoableOperation>());
    }

    /// <summary>
    /// This stub has no check for a call with no open group and simply returns, whereas AvalonEdit
    /// throws InvalidOperationException there.
    /// </summary>
    public void EndUndoGroup()
    {
        if (--_openDepth > 0 || _open is null) return;
        if (_open.Operations.Count > 0) _undo.Add(_open);
        _open = null;
        Notify();
    }

    private void Notify()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanUndo)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanRedo)));
    }

    private void Replay(Action action)
    {
        _replaying = true;
        try { action(); }
        finally { _replaying = false; }
    }

    private sealed record Step(object? Descriptor, List<IUndoableOperation> Operations);
}
