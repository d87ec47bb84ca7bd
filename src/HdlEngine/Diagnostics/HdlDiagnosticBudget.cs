namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>Caps how many diagnostics the lexer and parser of one file may record; every stage asks before recording.</summary>
internal sealed class HdlDiagnosticBudget(int capacity)
{
    private int _recorded;

    /// <summary>True while the budget has room, counting the diagnostic about to be recorded.</summary>
    public bool TryRecord()
    {
        if (_recorded >= capacity) return false;
        _recorded++;
        return true;
    }
}
