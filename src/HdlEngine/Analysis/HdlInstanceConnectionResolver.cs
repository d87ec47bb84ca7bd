using TalnoLor.HdlEngine.Analysis;

using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>Binding of an instance connection from a completely written module list.</summary>
internal readonly record struct HdlConnectionBinding(string? FormalName, string Direction, HdlDriverEvidence Evidence)
{
    public static readonly HdlConnectionBinding Unknown = new HdlConnectionBinding(null, string.Empty,
        HdlDriverEvidence.Unknown);

    /// <summary>Only a signal with proved evidence produces a multi-driver candidate.</summary>
    public bool DrivesActual => Evidence is HdlDriverEvidence.ProvenDriver or HdlDriverEvidence.ProvenBidirectional;
}

/// <summary>
/// Maps instance connections to <see cref="HdlConnectionBinding" /> for a completely written
/// <see cref="HdlModulePortSignature" />. Remains <see cref="HdlDriverEvidence.Unknown" /> for unknown modules,
/// ambiguity, or any incomplete port list shape.
/// </summary>
internal static class HdlInstanceConnectionResolver
{
    /// <summary>
    /// Any mix of named and bare entries gives Mixed, and no entries gives Empty. For example,
    /// [true, false] gives Mixed.
    /// </summary>
    public static HdlConnectionListForm ClassifyList(System.Collections.Generic.IEnumerable<bool> entryHasFormalName)
    {
        bool sawName = false;
        bool sawBareValue = false;
        foreach (bool named in entryHasFormalName)
        {
            if (named)
            {
                sawName = true;
            }
            else
            {
                sawBareValue = true;
            }
        }

        return sawName && sawBareValue
            ? HdlConnectionListForm.Mixed
            : sawName
                ? HdlConnectionListForm.Named
                : sawBareValue
                    ? HdlConnectionListForm.Positional
                    : HdlConnectionListForm.Empty;
    }

    public static HdlConnectionBinding Resolve(
        HdlModulePortSignature? signature, string? formalName, int positionalIndex, HdlConnectionListForm listForm)
    {
        // A missing or ambiguous signature never yields evidence, so no multi-driver candidate can
        // come from it.
        if (signature == null || signature.IsAmbiguous)
        {
            return HdlConnectionBinding.Unknown;
        }

        HdlModulePortEntry? port;
        if (formalName != null)
        {
            port = FindByName(signature, formalName);
            // A formal name that the signature does not declare stays Unknown instead of being
            // guessed.
            if (port == null)
            {
                return HdlConnectionBinding.Unknown;
            }
        }
        else
        {
            // Positional binding is used only when every entry is bare and the port list is
            // complete. A bare entry in a Mixed list stays Unknown.
            if (listForm != HdlConnectionListForm.Positional
                || !signature.HasCompletePortList
                || positionalIndex < 0
                || positionalIndex >= signature.Ports.Count)
            {
                return HdlConnectionBinding.Unknown;
            }

            port = signature.Ports[positionalIndex];
        }

        // Only output and inout make DrivesActual true. Input is proven not to drive, and any
        // other direction stays Unknown.
        return port.Value.Direction switch
        {
            "output" => new HdlConnectionBinding(port.Value.Name, "output", HdlDriverEvidence.ProvenDriver),
            "inout" => new HdlConnectionBinding(port.Value.Name, "inout", HdlDriverEvidence.ProvenBidirectional),
            "input" => new HdlConnectionBinding(port.Value.Name, "input", HdlDriverEvidence.ProvenNotDriver),
            _ => new HdlConnectionBinding(port.Value.Name, string.Empty, HdlDriverEvidence.Unknown)
        };
    }

    /// <summary>Per-name evidence that a particular actual signal drives/receives through a wildcard instance.
    /// For <c>.*</c> the call site always has the actual name available, so resolution is always by formal == actual.</summary>
    public static HdlConnectionBinding ResolveWildcard(HdlModulePortSignature? signature, string formalName)
    {
        return Resolve(signature, formalName, positionalIndex: -1, HdlConnectionListForm.Named);
    }

    private static HdlModulePortEntry? FindByName(HdlModulePortSignature signature, string formalName)
    {
        foreach (HdlModulePortEntry entry in signature.Ports)
        {
            // Matching is case-sensitive, and the first port with the name wins if names repeat.
            if (string.Equals(entry.Name, formalName, System.StringComparison.Ordinal))
            {
                return entry;
            }
        }

        return null;
    }
}
