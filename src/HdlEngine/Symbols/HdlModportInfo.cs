using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>One modport of an interface scope and its entries.</summary>
internal sealed class HdlModportInfo
{
    public HdlModportInfo(string name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }

    public string Name { get; }
    public int Line { get; }
    public int Column { get; }
    public List<HdlModportEntryInfo> Entries { get; } = new();
}
