namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// A single module header port: its name and direction.
/// </summary>
internal readonly record struct HdlModulePortEntry(string Name, string Direction);

/// <summary>
/// The port signature ONE file contributes for a module name, or the
/// aggregate over every file declaring that module name.
/// </summary>
internal sealed class HdlModulePortSignature
{
    /// <summary>
    /// IsOwnFile is not a constructor argument; it is false unless set with an initializer.
    /// </summary>
    public HdlModulePortSignature(
        System.Collections.Generic.IReadOnlyList<HdlModulePortEntry> ports,
        bool hasCompletePortList,
        bool isAmbiguous = false)
    {
        Ports = ports;
        HasCompletePortList = hasCompletePortList;
        IsAmbiguous = isAmbiguous;
    }

    /// <summary>Ports in declaration order (scalar and vector alike).</summary>
    public System.Collections.Generic.IReadOnlyList<HdlModulePortEntry> Ports { get; }

    /// <summary>
    /// False when the header port list could not be extracted completely.
    /// </summary>
    public bool HasCompletePortList { get; }

    /// <summary>True when multiple disagreeing providers fed this signature.</summary>
    public bool IsAmbiguous { get; }

    /// <summary>True when this signature came from the file being edited.</summary>
    public bool IsOwnFile { get; init; }

    /// <summary>Marks the signature ambiguous without changing the ports.</summary>
    public HdlModulePortSignature AsAmbiguous()
    {
        // IsOwnFile is init-only, so it has to be copied explicitly or it would revert to false.
        return new HdlModulePortSignature(Ports, HasCompletePortList, isAmbiguous: true)
        {
            IsOwnFile = IsOwnFile
        };
    }

    /// <summary>True when both signatures contain the same ordered (name, direction) list.</summary>
    public bool SamePortsAs(HdlModulePortSignature other)
    {
        // Comparison is ordinal and order-sensitive: (a, input), (b, output) does not equal the
        // reverse order. HasCompletePortList, IsAmbiguous and IsOwnFile are ignored.
        if (Ports.Count != other.Ports.Count)
        {
            return false;
        }

        for (int index = 0; index < Ports.Count; index++)
        {
            if (!string.Equals(Ports[index].Name, other.Ports[index].Name, System.StringComparison.Ordinal) ||
                !string.Equals(Ports[index].Direction, other.Ports[index].Direction, System.StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
