namespace TalnoLor.HdlEngine.Parser;

/// <summary>The leading clocking event @(edge signal [iff/or second]) of an SVA body.</summary>
internal sealed class SvaClockingEventSyntax(string edgeKeyword, string signalName, int signalLine, int signalColumn, int line, int column)
{
    public string EdgeKeyword { get; } = edgeKeyword;

    public string SignalName { get; } = signalName;

    public int SignalLine { get; } = signalLine;

    public int SignalColumn { get; } = signalColumn;

    /// <summary>A second named signal (an iff guard or an or-ed event), or null.</summary>
    public string? SecondSignalName { get; set; }

    public int SecondSignalLine { get; set; }

    public int SecondSignalColumn { get; set; }

    public int Line { get; } = line;

    public int Column { get; } = column;
}
