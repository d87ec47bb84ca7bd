/*
 * Turns one inspector selection into an InspectorSnapshot whose sections hold rows, each row
 * carrying an explicit value state. Four entry points cover the four kinds of selection: a
 * resolved symbol, a design unit or instance, a bare source position, and an include target.
 * FromSymbol is the richest path: it reuses the hover card's sections, drops the ones the
 * Declaration tab repeats, inserts the constraint section, and fills the Declaration tab from the
 * type, dimension, member and argument helpers. BuildSignature, DesignUnitOf, LinkFor and
 * FormatBits are pure helpers shared by these paths and visible to the rest of the assembly.
 */
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// Converts analysis facts into an <see cref="InspectorSnapshot"/>.
///
/// This class sorts every piece of analysis state into a row with a value
/// state, so a renderer never has to decide what an absent value means.
/// </summary>
internal static class InspectorSnapshotBuilder
{
    /// <summary>
    /// Section headers. FromSymbol also compares the Type and Dimensions headers against the hover
    /// card's headers to skip those sections, so renaming either constant changes which hover
    /// sections are dropped.
    /// </summary>
    internal const string SectionIdentity = "Identity";
    internal const string SectionLocation = "Location";
    internal const string SectionAnalysis = "Analysis";
    internal const string SectionDeclaration = "Declaration";
    internal const string SectionType = "Type";
    internal const string SectionDimensions = "Dimensions";
    internal const string SectionMembers = "Members";
    internal const string SectionArguments = "Arguments";

    // The signature is built from the analysis, not copied from the source
    // text; this notice accompanies it.
    internal const string SignatureIsNormalized =
        "Normalized from the analysis - not a copy of the source text.";

    /// <summary>
    /// Shown as the Signature value whenever no signature text can be produced, both by
    /// DeclarationRows and by FromLocation.
    /// </summary>
    internal const string NoDeclarationText =
        "Declaration text is not recorded by the analysis.";

    /// <summary>
    /// Each keyword ends in a space, so a segment must have the word followed by a space to match;
    /// "module_top" does not match "module ". DesignUnitOf tries the keywords in this order within
    /// each segment.
    /// </summary>
    private static readonly string[] DesignUnitKindWords = ["module ", "interface ", "package ", "program ", "class ", "checker "];

    // A symbol. The sections SymbolHoverCardBuilder produced are reused
    // verbatim, except Type, Dimensions and "Location and scope", which the
    // Declaration tab and the location section carry instead.
    public static InspectorSnapshot FromSymbol(
        InspectorSelectionRequest request,
        HdlSymbolInfo info,
        HdlSymbolInfoIndex index,
        InspectorContext context,
        Constraints.ConstraintDesignIndex? constraints = null)
    {
        // The hover model is built first because its sections are copied into the overview and its
        // declaration target becomes the snapshot's DeclarationTarget.
        Editor.SymbolHoverCardModel hover = Editor.SymbolHoverCardBuilder.Build(info);

        // Overview order is fixed: Identity, Location, the kept hover sections in their own order,
        // the optional constraint section, and Analysis last.
        var overview = new List<InspectorSection>
        {
            new(SectionIdentity, IdentityRows(info, context)),
            new(SectionLocation, LocationRows(info, context)),
        };

        foreach (Editor.HoverSection section in hover.Sections)
        {
            // Carried by the Declaration tab and the location section.
            if (section.Header == SectionType
                || section.Header == SectionDimensions
                || section.Header == "Location and scope")
            {
                continue;
            }

            // A hover section whose rows are all converted but number zero is dropped, so no empty
            // header reaches the renderer.
            List<InspectorRow> rows = section.Rows.Select(ToInspectorRow).ToList();
            if (rows.Count > 0)
            {
                overview.Add(new InspectorSection(section.Header, rows));
            }
        }

        // The command's own section, after every projected one, because it
        // answers a different question ("what constrains this symbol") than
        // any of them. Present only when there is something to say.
        InspectorSection? constraintSection = InspectorConstraintProjection.Build(constraints, info.Name, info.Kind);
        if (constraintSection is not null)
        {
            overview.Add(constraintSection);
        }

        // Analysis is appended after the constraint section, so it always closes the overview.
        overview.Add(new InspectorSection(SectionAnalysis, AnalysisRows(context)));

        // Declaration and Type are always present, even when every row in them is unresolved; only
        // the three sections below are conditional.
        var declaration = new List<InspectorSection>
        {
            new(SectionDeclaration, DeclarationRows(info)),
            new(SectionType, TypeRows(info)),
        };

        List<InspectorRow> dimensions = DimensionRows(info);
        if (dimensions.Count > 0)
        {
            declaration.Add(new InspectorSection(SectionDimensions, dimensions));
        }

        List<InspectorRow> members = MemberRows(index, info);
        if (members.Count > 0)
        {
            declaration.Add(new InspectorSection(SectionMembers, members));
        }

        // For a function or task ArgumentRows never returns an empty list (it returns a
        // placeholder row when nothing was recorded), so those kinds always get an Arguments
        // section; every other kind gets none.
        List<InspectorRow> arguments = ArgumentRows(index, info);
        if (arguments.Count > 0)
        {
            declaration.Add(new InspectorSection(SectionArguments, arguments));
        }

        return new InspectorSnapshot
        {
            Request = request,
            Title = info.Name,
            KindLabel = info.KindLabel,
            State = context.State,
            PartialReason = context.PartialReason,
            Overview = overview,
            Declaration = declaration,
            DeclarationTarget = LinkFor(hover.DeclarationTarget, info.FilePath),
            IsInstance = info.Kind == HdlSymbolKind.Instance,
        };
    }

    /// <summary>
    /// Rows are appended in display order: name, kind, optional design unit and scope, language,
    /// elaboration path, optional module type, then the target.
    /// </summary>
    private static List<InspectorRow> IdentityRows(HdlSymbolInfo info, InspectorContext context)
    {
        var rows = new List<InspectorRow>
        {
            InspectorRow.Known("Name", info.Name),
            InspectorRow.Known("Kind", info.KindLabel),
        };

        // For a scope path of "module top › task t" this yields "module top"; the Scope row below
        // is then added because the two strings differ.
        string? designUnit = DesignUnitOf(info.ScopePath);
        if (designUnit is { Length: > 0 })
        {
            rows.Add(InspectorRow.Known("Design unit", designUnit));
        }

        // The full chain is shown only when it says more than the design
        // unit; when it equals the design unit it is omitted rather than
        // printed twice.
        if (info.ScopePath.Length > 0 && !string.Equals(info.ScopePath, designUnit, StringComparison.Ordinal))
        {
            rows.Add(InspectorRow.Known("Scope", info.ScopePath));
        }

        rows.Add(InspectorRow.Known("Language", context.LanguageLabel));

        // Each elaboration state maps to at most one hierarchical-path row, and the Unresolved and
        // Unavailable value states keep "not reached" apart from "no elaboration at all". An
        // Available state with no instance paths adds nothing.
        switch (info.ElaborationState)
        {
            case HdlElaborationState.Available:
                // The first instance path is shown as the hierarchical path; any others are joined
                // with ", " into one row, so three paths give one primary row and one row listing
                // two.
                if (info.InstancePaths.Count > 0)
                {
                    rows.Add(InspectorRow.Known("Hierarchical path", info.InstancePaths[0]));
                    if (info.InstancePaths.Count > 1)
                    {
                        rows.Add(InspectorRow.Known("Also instantiated as", string.Join(", ", info.InstancePaths.Skip(1))));
                    }
                }
                break;
            case HdlElaborationState.NotElaborated:
                rows.Add(InspectorRow.Unresolved("Hierarchical path", "Not reached by the current top module", InspectorValueState.Unresolved));
                break;
            case HdlElaborationState.Unavailable:
                rows.Add(InspectorRow.Unresolved("Hierarchical path", "Elaboration unavailable", InspectorValueState.Unavailable));
                break;
            default:
                break;
        }

        // What an instance *is*: the module it instantiates.
        string moduleType = info.ModuleType;
        if (moduleType is { Length: > 0 })
        {
            rows.Add(InspectorRow.Known("Module type", moduleType));
        }

        // The value reuses the Declaration section constant, so a non-instance symbol reads
        // "Target: Declaration".
        rows.Add(InspectorRow.Known("Target", info.Kind == HdlSymbolKind.Instance ? "Instance" : SectionDeclaration));
        return rows;
    }

    /// <summary>
    /// The File row passes the real file path alongside the display path; the declaration row is
    /// either a link or an Unavailable placeholder, never absent.
    /// </summary>
    private static List<InspectorRow> LocationRows(HdlSymbolInfo info, InspectorContext context)
    {
        var rows = new List<InspectorRow>
        {
            InspectorRow.Known("File", context.DisplayPath, info.FilePath),
        };

        // Both conditions are needed: a recorded location whose availability flag is false is
        // still treated as absent.
        if (info.DeclarationAvailable && info.Declaration is { } declaration)
        {
            rows.Add(InspectorRow.LinkTo("Declared at", LinkFor(declaration, info.FilePath)!));
            if (info.DeclarationNote is { Length: > 0 } note)
            {
                rows.Add(InspectorRow.Notice(note));
            }
        }
        else
        {
            // The declaration note doubles as the reason when present; only a null note falls back
            // to the fixed text, so an empty note is shown as an empty value.
            rows.Add(InspectorRow.Unresolved("Declared at",
                info.DeclarationNote ?? "The current analysis recorded no declaration location",
                InspectorValueState.Unavailable));
        }

        return rows;
    }

    /// <summary>
    /// Two rows from the context alone: the status text as given, and a data quality word derived
    /// from the inspector state.
    /// </summary>
    private static List<InspectorRow> AnalysisRows(InspectorContext context)
    {
        var rows = new List<InspectorRow>();

        rows.Add(InspectorRow.Known("Analysis status", context.AnalysisStatusText));
        // A Partial state shows its reason when one is supplied. Any state not listed falls into
        // the final arm and reads "Loading".
        rows.Add(InspectorRow.Known("Data quality", context.State switch
        {
            InspectorState.Current => "Resolved",
            InspectorState.Partial => context.PartialReason ?? "Partial",
            InspectorState.Stale => "Stale - from an earlier analysis",
            InspectorState.Unavailable => "Unavailable",
            InspectorState.Error => "Could not be computed",
            _ => "Loading",
        }));

        return rows;
    }

    /// <summary>
    /// Produces a Signature row plus the normalization notice, or a single Unavailable row when
    /// BuildSignature returns null or an empty string.
    /// </summary>
    private static List<InspectorRow> DeclarationRows(HdlSymbolInfo info)
    {
        var rows = new List<InspectorRow>();
        string? signature = BuildSignature(info);

        if (signature is { Length: > 0 })
        {
            rows.Add(InspectorRow.Known("Signature", signature));
            rows.Add(InspectorRow.Notice(SignatureIsNormalized));
        }
        else
        {
            rows.Add(InspectorRow.Unresolved("Signature", NoDeclarationText, InspectorValueState.Unavailable));
        }

        return rows;
    }

    /// <summary>
    /// Declared and resolved types appear only when non-empty; Width, Signedness and Direction
    /// always produce exactly one row each, and Minimum/Maximum appear only when a value range
    /// applies.
    /// </summary>
    private static List<InspectorRow> TypeRows(HdlSymbolInfo info)
    {
        var rows = new List<InspectorRow>();

        if (info.DeclaredType is { Length: > 0 } declared)
        {
            rows.Add(InspectorRow.Known("Declared type", declared));
        }
        if (info.ResolvedType is { Length: > 0 } resolved)
        {
            rows.Add(InspectorRow.Known("Resolved type", resolved));
        }

        // Width carries its own state. A symbol whose width is "could not be
        // computed" is not the same fact as a symbol with no width (an
        // interface, a function) and must not be the same row value.
        rows.Add(info.WidthState switch
        {
            HdlSymbolInfoState.Known when info.WidthBits is { } bits
                => InspectorRow.Known("Width", FormatBits(bits)),
            HdlSymbolInfoState.NotApplicable
                => InspectorRow.Unresolved("Width", "Not applicable", InspectorValueState.NotApplicable),
            HdlSymbolInfoState.Unresolved
                => InspectorRow.Unresolved("Width", Detail("Unresolved", info.WidthDetail), InspectorValueState.Unresolved),
            HdlSymbolInfoState.Unavailable
                => InspectorRow.Unresolved("Width", "Analysis not current - run Check File (F7) to refresh symbol information.", InspectorValueState.Unavailable),
            _ => InspectorRow.Unresolved("Width", Detail("Unknown", info.WidthDetail), InspectorValueState.Unknown),
        });

        // A Known state is only shown as known when its value is present too: Known signedness
        // with an empty string, or Known width with no bit count, drops through to the final
        // Unknown arm.
        rows.Add(info.SignednessState switch
        {
            HdlSymbolInfoState.Known when info.Signedness is { Length: > 0 } sign
                => InspectorRow.Known("Signedness", sign),
            HdlSymbolInfoState.NotApplicable
                => InspectorRow.Unresolved("Signedness", "Not applicable", InspectorValueState.NotApplicable),
            HdlSymbolInfoState.Unresolved
                => InspectorRow.Unresolved("Signedness", "Unresolved", InspectorValueState.Unresolved),
            _ => InspectorRow.Unresolved("Signedness", "Unknown", InspectorValueState.Unknown),
        });

        // Value range is additive and separate, and only carries two numbers
        // plus their derivation. Reinterpreting it as a value would invent a
        // runtime fact the analysis does not have.
        if (info.ValueRangeApplies)
        {
            // A computed range yields two Known rows formatted by the range itself; no value of
            // the symbol is implied.
            HdlValueRange? range = info.ValueRange;
            if (range is not null)
            {
                rows.Add(InspectorRow.Known("Minimum", range.FormatMinimum()));
                rows.Add(InspectorRow.Known("Maximum", range.FormatMaximum()));
            }
            else
            {
                // The reason is chosen by elimination: if width is Known, the missing range is
                // blamed on signedness.
                string reason = info.WidthState != HdlSymbolInfoState.Known
                    ? "width not resolved"
                    : "signedness not determined";
                // The Minimum and Maximum rows share the width's Unavailable state so they read as
                // stale rather than unresolved when the analysis itself is not current.
                var state = info.WidthState == HdlSymbolInfoState.Unavailable
                    ? InspectorValueState.Unavailable
                    : InspectorValueState.Unresolved;
                rows.Add(InspectorRow.Unresolved("Minimum", Detail("Unresolved", reason), state));
                rows.Add(InspectorRow.Unresolved("Maximum", Detail("Unresolved", reason), state));
            }
        }

        // Direction is meaningful for ports and structure members only; for
        // anything else it is "not applicable", which a card would otherwise
        // present as a blank "Direction:" line.
        rows.Add(info.DirectionState switch
        {
            HdlSymbolInfoState.Known when info.Direction is { Length: > 0 } direction
                => InspectorRow.Known("Direction", direction),
            HdlSymbolInfoState.NotApplicable
                => InspectorRow.Unresolved("Direction", "Not applicable", InspectorValueState.NotApplicable),
            HdlSymbolInfoState.Unresolved
                => InspectorRow.Unresolved("Direction", "Unresolved", InspectorValueState.Unresolved),
            _ => InspectorRow.Unresolved("Direction", "Unknown", InspectorValueState.Unknown),
        });

        return rows;
    }

    /// <summary>
    /// Packed rows come before unpacked rows; a symbol with neither returns an empty list and
    /// FromSymbol then omits the Dimensions section.
    /// </summary>
    private static List<InspectorRow> DimensionRows(HdlSymbolInfo info)
    {
        var rows = new List<InspectorRow>();
        AppendDimensions(rows, "Packed", info.PackedDimensions);
        AppendDimensions(rows, "Unpacked", info.UnpackedDimensions);
        return rows;
    }

    /// <summary>
    /// Adds nothing for an empty list, one combined row for a single dimension, and the combined
    /// row plus one numbered row each when there are two or more.
    /// </summary>
    private static void AppendDimensions(List<InspectorRow> rows, string label, IReadOnlyList<HdlDimensionInfo> dimensions)
    {
        if (dimensions.Count == 0)
        {
            return;
        }

        // The combined expression comes first; when there is more than one
        // dimension, each one is also listed under the same label with a
        // running number.
        string combined = string.Concat(dimensions.Select(dimension => dimension.Text));
        // One unresolved dimension marks the whole combined row Partial; the numbered rows below
        // carry each dimension's own state.
        bool resolved = dimensions.All(dimension => dimension.IsResolved);
        rows.Add(resolved
            ? InspectorRow.Known(label, combined)
            : InspectorRow.Unresolved(label, combined, InspectorValueState.Partial));

        // With a single dimension the numbered row would repeat the combined row, so it is
        // skipped.
        if (dimensions.Count <= 1)
        {
            return;
        }

        for (int i = 0; i < dimensions.Count; i++)
        {
            HdlDimensionInfo dimension = dimensions[i];
            // Labels run from 1, so two packed dimensions give "Packed 1" and "Packed 2" under the
            // combined "Packed" row.
            string suffix = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{label} {i + 1}");
            rows.Add(dimension.IsResolved
                ? InspectorRow.Known(suffix, DimensionText(dimension))
                : InspectorRow.Unresolved(suffix, dimension.Text, InspectorValueState.Unresolved));
        }
    }

    /// <summary>
    /// Appends the size in parentheses when one is recorded, e.g. text "[7:0]" with size 8 gives
    /// "[7:0] (8)"; otherwise only the text.
    /// </summary>
    private static string DimensionText(HdlDimensionInfo dimension)
        => dimension.Size is { } size
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{dimension.Text} ({size})")
            : dimension.Text;

    /// <summary>
    /// Members come from InspectorTypeDetail, which also reports whether it cut the list; an empty
    /// list yields no rows and so no Members section.
    /// </summary>
    private static List<InspectorRow> MemberRows(HdlSymbolInfoIndex index, HdlSymbolInfo info)
    {
        IReadOnlyList<HdlSymbolInfo> members = InspectorTypeDetail.MembersOf(index, info.SymbolKey, out bool truncated);
        if (members.Count == 0)
        {
            return [];
        }

        // Capacity includes room for the truncation notice.
        var rows = new List<InspectorRow>(members.Count + 1);
        foreach (HdlSymbolInfo member in members)
        {
            string value = DescribeMember(member);
            // A member's row state follows only its width state, whatever the declared type says.
            rows.Add(member.WidthState == HdlSymbolInfoState.Known
                ? InspectorRow.Known(member.Name, value)
                : InspectorRow.Unresolved(member.Name, value, InspectorValueState.Unresolved));
        }
        if (truncated)
        {
            rows.Add(InspectorRow.Notice(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Showing the first {InspectorTypeDetail.MaxRows} members. The declaration has more.")));
        }
        return rows;
    }

    /// <summary>
    /// Builds "type · width · unpacked dims", skipping the type and the unpacked part when absent;
    /// the width part is always present.
    /// </summary>
    private static string DescribeMember(HdlSymbolInfo member)
    {
        // Direction is deliberately absent from a member's description.
        var parts = new List<string>(3);
        if (member.DeclaredType is { Length: > 0 } declared)
        {
            parts.Add(declared);
        }
        // An unknown width reads "width unresolved", the enum name lowercased, rather than being
        // left out.
        parts.Add(member.WidthState == HdlSymbolInfoState.Known && member.WidthBits is { } bits
            ? FormatBits(bits)
            : "width " + HdlSymbolInfoState.Unresolved.ToString().ToLowerInvariant());
        // Unpacked dimension texts are concatenated without separators, e.g. "[3:0]" and "[1:0]"
        // give "unpacked [3:0][1:0]".
        if (member.UnpackedDimensions.Count > 0)
        {
            parts.Add("unpacked " + string.Concat(member.UnpackedDimensions.Select(d => d.Text)));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Non-subroutines return an empty list so FromSymbol adds no Arguments section for them.
    /// </summary>
    private static List<InspectorRow> ArgumentRows(HdlSymbolInfoIndex index, HdlSymbolInfo info)
    {
        if (info.Kind is not (HdlSymbolKind.Function or HdlSymbolKind.Task))
        {
            return [];
        }

        // The truncation flag comes back through the out parameter and adds a trailing notice row.
        IReadOnlyList<HdlSymbolInfo> arguments = InspectorTypeDetail.ArgumentsOf(index, info, out bool truncated);
        if (arguments.Count == 0)
        {
            // The row says the analysis recorded nothing rather than that the
            // subroutine has none: a zero-argument subroutine and an
            // unrecorded one look identical from here.
            return
            [
                InspectorRow.Unresolved(SectionArguments,
                    "The analysis recorded no arguments for this subroutine.",
                    InspectorValueState.Unavailable),
            ];
        }

        // Every recorded argument becomes a Known row, even when its width is not known;
        // DescribeArgument then leaves the width out.
        var rows = new List<InspectorRow>(arguments.Count + 1);
        foreach (HdlSymbolInfo argument in arguments)
        {
            rows.Add(InspectorRow.Known(argument.Name, DescribeArgument(argument)));
        }
        if (truncated)
        {
            rows.Add(InspectorRow.Notice(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Showing the first {InspectorTypeDetail.MaxRows} arguments.")));
        }
        return rows;
    }

    /// <summary>
    /// Joins direction, declared type and width with spaces, each only when present, e.g. "input
    /// logic 8 bits"; an argument with none of them gets an empty value.
    /// </summary>
    private static string DescribeArgument(HdlSymbolInfo argument)
    {
        var parts = new List<string>(3);
        if (argument.Direction is { Length: > 0 } direction)
        {
            parts.Add(direction);
        }
        if (argument.DeclaredType is { Length: > 0 } declared)
        {
            parts.Add(declared);
        }
        if (argument.WidthState == HdlSymbolInfoState.Known && argument.WidthBits is { } bits)
        {
            parts.Add(FormatBits(bits));
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// One line that restates the declaration.
    ///
    /// Always the normalized text: the analysis does not keep the source
    /// declaration. A caller that wants the literal characters has the
    /// Declaration target.
    /// </summary>
    internal static string? BuildSignature(HdlSymbolInfo info)
    {
        // A nameless symbol has no signature; DeclarationRows then shows the NoDeclarationText
        // row.
        if (info.Name.Length == 0)
        {
            return null;
        }

        // Dimension texts are concatenated with no separators; the unpacked ones are later
        // attached directly after the name.
        string packed = string.Concat(info.PackedDimensions.Select(d => d.Text));
        string unpacked = string.Concat(info.UnpackedDimensions.Select(d => d.Text));

        switch (info.Kind)
        {
            case HdlSymbolKind.Function:
            {
                // Without a declared type this yields "function name"; Trim removes any stray
                // outer whitespace.
                string returns = info.DeclaredType is { Length: > 0 } type ? type + " " : "";
                return ("function " + returns + info.Name).Trim();
            }
            case HdlSymbolKind.Task:
                return "task " + info.Name;
            case HdlSymbolKind.Port:
            {
                // The direction is used only when its state is Known, unlike DescribeArgument,
                // which uses any non-empty direction.
                string direction = info.DirectionState == HdlSymbolInfoState.Known && info.Direction is { Length: > 0 } dir
                    ? dir + " "
                    : "";
                string type = info.DeclaredType is { Length: > 0 } declared ? declared + " " : "";
                // For direction "input", type "logic", packed "[7:0]", name "data" and unpacked
                // "[3:0]" this gives "input logic [7:0] data[3:0]".
                return Join(direction + type + packed, info.Name, unpacked);
            }
            case HdlSymbolKind.Parameter:
            case HdlSymbolKind.LocalParam:
            case HdlSymbolKind.ClassParameter:
            {
                // ClassParameter shares the "parameter" keyword; only LocalParam differs.
                string keyword = info.Kind == HdlSymbolKind.LocalParam ? "localparam" : "parameter";
                string type = info.DeclaredType is { Length: > 0 } declared ? declared + " " : "";
                string head = (keyword + " " + type + info.Name).Trim();
                // The value is appended only when it folded to a displayable
                // constant.
                return info.Constant.HasDisplayableValue && info.Constant.Display is { Length: > 0 } display
                    ? head + " = " + display
                    : head;
            }
            case HdlSymbolKind.Typedef:
            case HdlSymbolKind.Enum:
            case HdlSymbolKind.Struct:
            {
                // The resolved type is preferred. The ?? fallback applies only to null, so an
                // empty resolved type yields "typedef name" without consulting the declared type.
                string underlying = info.ResolvedType ?? info.DeclaredType ?? "";
                return underlying.Length > 0 ? "typedef " + underlying + " " + info.Name : "typedef " + info.Name;
            }
            case HdlSymbolKind.Instance:
                // An instance reads "moduleType instanceName", or just its name when the module
                // type is unknown.
                return info.ModuleType is { Length: > 0 } target ? target + " " + info.Name : info.Name;
            case HdlSymbolKind.Macro:
            {
                // The macro signature, when present, replaces the bare name after "`define".
                string define = "`define " + (info.MacroSignature ?? info.Name);
                return info.MacroBody is { Length: > 0 } body ? define + " " + body : define;
            }
            default:
            {
                // Any other kind is built as "type packed name unpacked".
                string type = info.DeclaredType is { Length: > 0 } declared ? declared + " " : "";
                string built = Join(type + packed, info.Name, unpacked);
                // If nothing was added to the name, the result is only the name, which is treated
                // as no signature and returns null.
                return built.Length > info.Name.Length ? built : null;
            }
        }
    }

    /// <summary>
    /// Trims trailing spaces from the prefix and adds a single space only when it is non-empty, so
    /// an empty prefix yields just the name plus suffix.
    /// </summary>
    private static string Join(string prefix, string name, string suffix)
    {
        string head = prefix.TrimEnd();
        return (head.Length > 0 ? head + " " : "") + name + suffix;
    }

    // A module, interface, package, program or checker, from the structural
    // catalogue plus the file symbols that carry instance paths.
    public static InspectorSnapshot FromDesignUnit(
        InspectorSelectionRequest request,
        InspectorDesignUnitData data,
        InspectorContext context)
    {
        // An instance is titled by its instance name, falling back to the design unit name when
        // that is null; a definition is titled by its own name.
        var identity = new List<InspectorRow>
        {
            InspectorRow.Known("Name", data.IsInstance ? (data.InstanceName ?? data.Name) : data.Name),
            InspectorRow.Known("Kind", data.KindLabel),
            InspectorRow.Known("Language", context.LanguageLabel),
            InspectorRow.Known("Target", data.IsInstance ? "Instance" : "Definition"),
        };

        // Instance-only rows: the module type is the design unit name, and a missing instance path
        // is reported as not reached from the top module.
        if (data.IsInstance)
        {
            identity.Add(InspectorRow.Known("Module type", data.Name));
            identity.Add(data.InstancePath is { Length: > 0 } path
                ? InspectorRow.Known("Hierarchical path", path)
                : InspectorRow.Unresolved("Hierarchical path", "Not reached by the current top module", InspectorValueState.Unresolved));
            if (data.ParentModuleName is { Length: > 0 })
            {
                identity.Add(InspectorRow.Known("Instantiated in", data.ParentModuleName));
            }
        }

        var location = new List<InspectorRow>
        {
            InspectorRow.Known("File", context.DisplayPath),
        };
        // The instantiation site appears only for instances and only when its link reports itself
        // navigable.
        if (data.IsInstance && data.InstanceSite is { } instanceSite && instanceSite.IsNavigable)
        {
            location.Add(InspectorRow.LinkTo("Instantiated at", instanceSite));
        }
        // A definition with no navigable site simply gets no row, while an instance gets an
        // explicit Unavailable row because it points at a design unit no project file declares.
        if (data.DefinitionSite is { } definitionSite && definitionSite.IsNavigable)
        {
            location.Add(InspectorRow.LinkTo("Defined at", definitionSite));
        }
        else if (data.IsInstance)
        {
            location.Add(InspectorRow.Unresolved("Defined at", "No project file declares this design unit.", InspectorValueState.Unavailable));
        }

        // Unlike FromSymbol, data quality here falls back from the context's reason to the data's
        // reason and finally to the state's enum name.
        var overview = new List<InspectorSection>
        {
            new(SectionIdentity, identity),
            new(SectionLocation, location),
            new(SectionAnalysis,
            [
                InspectorRow.Known("Analysis status", context.AnalysisStatusText),
                InspectorRow.Known("Elaboration", data.ElaborationStatus),
                InspectorRow.Known("Data quality", context.State == InspectorState.Current
                    ? "Resolved"
                    : context.PartialReason ?? data.PartialReason ?? context.State.ToString()),
            ]),
        };

        // The definition signature lowercases the kind label, so a label "Module" with name "top"
        // gives "module top". For an instance with a null instance name, Trim leaves only the
        // design unit name.
        var declaration = new List<InspectorSection>
        {
            new(SectionDeclaration,
            [
                InspectorRow.Known("Signature", data.IsInstance
                    ? (data.Name + " " + data.InstanceName).Trim()
                    : data.KindLabel.ToLowerInvariant() + " " + data.Name),
                InspectorRow.Notice(SignatureIsNormalized),
                InspectorRow.Known("Parameters", data.Parameters.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                InspectorRow.Known("Ports", data.Ports.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ]),
        };

        // Parameters, ports and their notes are passed through unchanged for the renderer; the
        // declaration target is the definition site as given, without LinkFor.
        return new InspectorSnapshot
        {
            Request = request,
            Title = data.IsInstance ? (data.InstanceName ?? data.Name) : data.Name,
            KindLabel = data.KindLabel,
            State = context.State,
            PartialReason = context.PartialReason ?? data.PartialReason,
            Overview = overview,
            Declaration = declaration,
            Parameters = data.Parameters,
            Ports = data.Ports,
            ParametersNote = data.ParametersNote,
            PortsNote = data.PortsNote,
            DeclarationTarget = data.DefinitionSite,
            IsInstance = data.IsInstance,
        };
    }

    // No symbol resolved at the position: the answer is built from the
    // position and the problem nearest to it.
    public static InspectorSnapshot FromLocation(InspectorSelectionRequest request, InspectorContext context, string? problemContext)
    {
        // The link is always flagged cross-file, independent of LinkFor's same-file comparison.
        var link = new InspectorSourceLink(request.FilePath, request.Line, request.Column, IsCrossFile: true);
        var rows = new List<InspectorRow>
        {
            InspectorRow.Known("Kind", "Source location"),
            InspectorRow.Known("File", context.DisplayPath, request.FilePath),
            InspectorRow.Known("Language", context.LanguageLabel),
        };

        // The Position row and the link-based title are used only when the link is navigable;
        // otherwise the title falls back to the display path.
        if (link.IsNavigable)
        {
            rows.Add(InspectorRow.LinkTo("Position", link));
        }

        if (problemContext is { Length: > 0 } problem)
        {
            rows.Add(InspectorRow.Notice(problem));
        }
        // This notice is appended last, after any problem context, so the reason for showing a
        // location is always the final row.
        rows.Add(InspectorRow.Notice("No single declaration could be resolved at this position, so location information is shown instead of a symbol."));

        return new InspectorSnapshot
        {
            Request = request,
            Title = link.IsNavigable ? link.DisplayText : context.DisplayPath,
            KindLabel = "Source location",
            State = context.State,
            PartialReason = context.PartialReason,
            Overview = [new InspectorSection(SectionIdentity, rows)],
            Declaration =
            [
                new InspectorSection(SectionDeclaration, [InspectorRow.Unresolved("Signature", NoDeclarationText, InspectorValueState.Unavailable)]),
            ],
            DeclarationTarget = link.IsNavigable ? link : null,
        };
    }

    // An `include target: for a file there is no editor symbol to resolve,
    // so the panel is built from the include relationships summary alone.
    // When the summary carries a reason it is unavailable, that reason is
    // shown instead of the counts.
    public static InspectorSnapshot FromIncludeFile(
        InspectorSelectionRequest request,
        InspectorContext context,
        InspectorIncludeSummary includes,
        string kindLabel)
    {
        // Identity is the only overview section; no Declaration tab content is set for an include
        // target.
        var identity = new List<InspectorRow>
        {
            InspectorRow.Known("Kind", kindLabel),
            InspectorRow.Known("File", context.DisplayPath, request.FilePath),
            InspectorRow.Known("Language", context.LanguageLabel),
        };

        // An unavailable reason replaces every count row, so a renderer never sees counts
        // alongside a reason they are invalid.
        if (includes.UnavailableReason is { Length: > 0 } unavailable)
        {
            identity.Add(InspectorRow.Notice(unavailable));
        }
        else
        {
            // Picks the singular noun only for exactly one, e.g. 1 gives "1 file" and 3 gives "3
            // files".
            string Count(int n, string one, string many)
                => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{n} {(n == 1 ? one : many)}");

            identity.Add(InspectorRow.Known("Included by", Count(includes.IncluderFileCount, "file", "files")));
            // A truncated chain search reports a lower bound, e.g. "at least 50", with no noun.
            identity.Add(InspectorRow.Known(
                "Include chains",
                includes.ChainSearchTruncated
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"at least {includes.ChainCount}")
                    : Count(includes.ChainCount, "chain", "chains")));
            // A null depth becomes an Unavailable row rather than a zero, since zero would be a
            // real depth.
            identity.Add(includes.Depth is { } depth
                ? InspectorRow.Known("Include depth", depth.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : InspectorRow.Unresolved("Include depth", "Not reached from a file nothing includes", InspectorValueState.Unavailable));
            identity.Add(InspectorRow.Known(
                "Includes",
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{includes.DirectIncludeCount} direct, {includes.TransitiveIncludeCount} in total")));
            identity.Add(InspectorRow.Known("Unresolved includes", includes.Unresolved.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            identity.Add(InspectorRow.Notice("The References tab lists each relationship; activate a row to open the `include line."));
        }

        IReadOnlyList<InspectorSection> overview =
        [
            new InspectorSection(SectionIdentity, identity),
        ];

        return new InspectorSnapshot
        {
            Request = request,
            Title = context.DisplayPath,
            KindLabel = kindLabel,
            State = context.State,
            PartialReason = context.PartialReason,
            Overview = overview,
            Includes = includes,
        };
    }

    // ------------------------------------------------------------------
    // Conversions
    // ------------------------------------------------------------------

    /// <summary>
    /// The enclosing design unit named in a scope path.
    ///
    /// <c>scopePath</c> is made of "kind name" segments joined by '›',
    /// outermost first; the design unit is the first segment beginning with
    /// one of <c>DesignUnitKindWords</c>. Inner scopes - functions, tasks,
    /// blocks - are skipped, which is why this walks for a match rather
    /// than returning the first element.
    /// </summary>
    internal static string? DesignUnitOf(string scopePath)
    {
        // Returns null for an empty path and when no segment starts with a design unit keyword
        // followed by a name.
        if (scopePath.Length == 0)
        {
            return null;
        }

        // Segments are trimmed, so "module top › task t" splits into "module top" and "task t";
        // the first segment that matches wins.
        foreach (string segment in scopePath.Split('›', StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = segment.Trim();
            foreach (string keyword in DesignUnitKindWords)
            {
                if (!trimmed.StartsWith(keyword, StringComparison.Ordinal))
                {
                    continue;
                }

                // The name is trimmed and the keyword's own trailing space removed, so "module
                // top" gives "module top".
                string name = trimmed[keyword.Length..].Trim();
                if (name.Length > 0)
                {
                    return keyword.Trim() + " " + name;
                }
            }
        }

        return null;
    }

    internal static InspectorSourceLink? LinkFor(HdlSymbolLocation? location, string currentFilePath)
    {
        // A null location or one with a line of zero or less gives no link.
        if (location is not { Line: > 0 } loc)
        {
            return null;
        }

        // A location in a different file than the current one is shown with
        // its file path, and only such a link is marked navigable.
        bool outside = loc.FilePath.Length > 0
            && currentFilePath.Length > 0
            && !string.Equals(loc.FilePath, currentFilePath, StringComparison.OrdinalIgnoreCase);

        // An unreliable column is sent as 0 rather than passing on a position that may be wrong.
        int column = loc.ColumnReliable ? loc.Column : 0;
        return new InspectorSourceLink(loc.FilePath, loc.Line, column, IsCrossFile: outside);
    }

    /// <summary>
    /// Notice, Warning and Unknown hover rows keep their meaning; every other kind, including ones
    /// added later, becomes a Known row.
    /// </summary>
    private static InspectorRow ToInspectorRow(Editor.HoverRow row) => row.Kind switch
    {
        Editor.HoverRowKind.Notice => InspectorRow.Notice(row.Value),
        Editor.HoverRowKind.Warning => InspectorRow.Warning(row.Value),
        Editor.HoverRowKind.Unknown => InspectorRow.Unresolved(row.Label, row.Value, InspectorValueState.Unknown),
        _ => InspectorRow.Known(row.Label, row.Value),
    };

    /// <summary>
    /// Singular only for exactly 1: 1 gives "1 bit", 32 gives "32 bits". The long overload formats
    /// the same way.
    /// </summary>
    internal static string FormatBits(int bits) => bits == 1 ? "1 bit" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bits} bits");
    internal static string FormatBits(long bits) => bits == 1 ? "1 bit" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bits} bits");

    /// <summary>
    /// ("Unresolved", "") gives "Unresolved"; ("Unresolved", "width not resolved") gives
    /// "Unresolved - width not resolved".
    /// </summary>
    private static string Detail(string state, string detail)
        => string.IsNullOrEmpty(detail) ? state : state + " - " + detail;
}
