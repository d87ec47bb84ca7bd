using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Editor;

/// <summary>
/// Maps a shared <see cref="HdlSymbolInfo"/> to the display-agnostic
/// <see cref="SymbolHoverCardModel"/>.
///
/// This is the whole of the hover card's policy in one place, and the reason it
/// is a separate, pure class is that every rule here has to be testable without
/// a WPF window: renaming "caused by the selected module" to "selected by the
/// current module" is an old lesson, and fixing it in the window was exactly
/// how it kept happening.
///
/// No name in this file says who caused what. The hover describes the symbol;
/// its relationships are reported as relationships.
/// </summary>
internal static class SymbolHoverCardBuilder
{
    /// <summary>Rows beyond this listing count are offered, not rendered.</summary>
    internal const int MaxOverridesOnCard = 3;
    /// <summary>
    /// Same overflow rule as MaxOverridesOnCard: with 5 instance paths, 3 path rows are drawn and a
    /// fourth row reads "2 more - open Design Inspector".
    /// </summary>
    internal const int MaxInstancePathsOnCard = 3;

    /// <summary>
    /// Sections appear in the order of the AddSection calls below, and a section with no rows is
    /// left out. The declaration link goes to the model only when DeclarationAvailable, so a stale
    /// location is never offered.
    /// </summary>
    public static SymbolHoverCardModel Build(HdlSymbolInfo info)
    {
        var sections = new List<HoverSection>();

        AddSection(sections, "Type", BuildTypeRows(info));
        AddSection(sections, "Dimensions", BuildDimensionRows(info));
        AddSection(sections, "Value", BuildValueRows(info));
        AddSection(sections, "Macro", BuildMacroRows(info));
        AddSection(sections, "Location and scope", BuildLocationRows(info));
        AddSection(sections, "Elaboration", BuildElaborationRows(info));
        AddSection(sections, "Usage", BuildUsageRows(info));

        return new SymbolHoverCardModel(
            info.Name,
            info.KindLabel,
            sections,
            info.DeclarationAvailable ? info.Declaration : null,
            info.ReferencesAvailable,
            BuildAccessibleName(info));
    }

    // One sentence a screen reader can read for the whole symbol. The rows are
    // separately focusable elements, but the card as a whole is one Popup, and
    // Popup's automation peer reports a single name for it.
    private static string BuildAccessibleName(HdlSymbolInfo info)
    {
        var parts = new List<string> { "Symbol information: " + info.Name + ", " + info.KindLabel };

        if (info.WidthState == HdlSymbolInfoState.Known && info.WidthBits is int width)
        {
            parts.Add(FormatBits(width));
        }
        if (info.DirectionState == HdlSymbolInfoState.Known && info.Direction is { } direction)
        {
            parts.Add(direction);
        }
        if (info.DeclarationAvailable && info.Declaration is { } location)
        {
            parts.Add($"declared at line {location.Line}");
        }

        // The trailing period is always added, even when only the name and kind are present.
        return string.Join(", ", parts) + ".";
    }

    private static void AddSection(List<HoverSection> sections, string header, List<HoverRow> rows)
    {
        // No header without rows, so an empty section never appears on the card.
        if (rows.Count > 0)
        {
            sections.Add(new HoverSection(header, rows));
        }
    }

    // ------------------------------------------------------------------ Type

    private static List<HoverRow> BuildTypeRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();

        // Null and empty are treated alike, so a blank type draws no row.
        if (!string.IsNullOrEmpty(info.DeclaredType))
        {
            rows.Add(HoverRow.Normal("Declared type", info.DeclaredType!));
        }
        if (!string.IsNullOrEmpty(info.ResolvedType))
        {
            rows.Add(HoverRow.Normal("Resolves to", info.ResolvedType!));
        }

        // Known without WidthBits matches no case and draws no row, as does any state not listed.
        switch (info.WidthState)
        {
            case HdlSymbolInfoState.Known when info.WidthBits is int bits:
                rows.Add(HoverRow.Normal("Width", FormatBits(bits)));
                break;
            case HdlSymbolInfoState.Unresolved:
                rows.Add(HoverRow.Unknown("Width", Detail("Unresolved", info.WidthDetail)));
                break;
            case HdlSymbolInfoState.Unknown:
                rows.Add(HoverRow.Unknown("Width", Detail("Unknown", info.WidthDetail)));
                break;
            case HdlSymbolInfoState.Unavailable:
                // For Unavailable the fixed refresh hint replaces WidthDetail, which is ignored
                // here.
                rows.Add(HoverRow.Unknown("Width", "Analysis not current - run Check File (F7) to refresh symbol information."));
                break;
        }

        // Unlike Width, the Unknown state draws no Signedness row, while Unavailable is shown as
        // "Unknown".
        switch (info.SignednessState)
        {
            case HdlSymbolInfoState.Known when info.Signedness is not null:
                rows.Add(HoverRow.Normal("Signedness", info.Signedness));
                break;
            case HdlSymbolInfoState.Unresolved:
                rows.Add(HoverRow.Unknown("Signedness", "Unresolved"));
                break;
            case HdlSymbolInfoState.Unavailable:
                rows.Add(HoverRow.Unknown("Signedness", "Unknown"));
                break;
        }

        // Minimum and Maximum come as a pair and do not depend on WidthState.
        if (info.ValueRange is { } range)
        {
            rows.Add(HoverRow.Normal("Minimum", range.FormatMinimum()));
            rows.Add(HoverRow.Normal("Maximum", range.FormatMaximum()));
        }

        switch (info.DirectionState)
        {
            case HdlSymbolInfoState.Known when info.Direction is not null:
                rows.Add(HoverRow.Normal("Direction", info.Direction));
                break;
            case HdlSymbolInfoState.Unresolved:
                rows.Add(HoverRow.Unknown("Direction", "Unresolved"));
                break;
                // A direction that was never established draws no row at all.
        }

        return rows;
    }

    // ------------------------------------------------------------ Dimensions

    private static List<HoverRow> BuildDimensionRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();

        // Dimension texts are joined with no separator: "[7:0]" and "[3:0]" become "[7:0][3:0]".
        if (info.PackedDimensions.Count > 0)
        {
            var text = string.Concat(info.PackedDimensions.Select(d => d.Text));
            // A single unresolved dimension shows the whole row in the Unknown style.
            var resolved = info.PackedDimensions.All(d => d.IsResolved);
            rows.Add(resolved ? HoverRow.Normal("Packed", text) : HoverRow.Unknown("Packed", text));
        }
        if (info.UnpackedDimensions.Count > 0)
        {
            var text = string.Concat(info.UnpackedDimensions.Select(d => d.Text));
            var resolved = info.UnpackedDimensions.All(d => d.IsResolved);
            rows.Add(resolved ? HoverRow.Normal("Unpacked", text) : HoverRow.Unknown("Unpacked", text));
        }

        return rows;
    }

    // ----------------------------------------------------------------- Value
    //
    // HdlConstantInfo is the single classification. It is not re-derived
    // here: asking "is this known?" in two places is how Width and Value come
    // to disagree about exactly the case that matters.

    private static List<HoverRow> BuildValueRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();

        // The notice replaces every value row; Constant is not read at all in this case.
        if (info.RuntimeValueNotice is { } notice)
        {
            // A reg/wire line has no "Drivers" number unless the current
            // analysis established one, and no "Value" line ever, however
            // stale an elaborated snapshot might look.
            rows.Add(HoverRow.Notice(notice));
            return rows;
        }

        var constant = info.Constant;

        // "Value" only ever means one thing, and it is never inferred from a
        // design entry's initial value.
        var label = info.Kind == HdlSymbolKind.Parameter ? "Declared default" : "Value";

        // A state not listed here adds no rows, and then the Value section is omitted.
        switch (constant.State)
        {
            case HdlConstantValueState.NotApplicable:
                // The kind label already says what this symbol is; a second
                // line here could only repeat or vary it.
                if (constant.UnresolvedReason is { } whyNot)
                {
                    rows.Add(HoverRow.Unknown(label, whyNot));
                }
                break;

            case HdlConstantValueState.Known:
                // Known without Display draws nothing, so Binary, Hex, width and interpretation
                // never appear without the main value row.
                if (constant.Display is { } shown)
                {
                    rows.Add(HoverRow.Normal(label, shown));
                    if (constant.Binary is { } binary)
                    {
                        rows.Add(HoverRow.Normal("Binary", binary));
                    }
                    if (constant.Hexadecimal is { } hex)
                    {
                        rows.Add(HoverRow.Normal("Hex", hex));
                    }
                    if (constant.Width is int width)
                    {
                        rows.Add(HoverRow.Normal("Value width", $"{width} bits"));
                    }
                    if (constant.IsSigned is bool signed)
                    {
                        rows.Add(HoverRow.Normal("Interpretation", signed ? "signed" : "unsigned"));
                    }
                }
                break;

            case HdlConstantValueState.PartiallyUnknown:
                // Without Display even the reason is dropped, because "Why" only follows a value
                // row.
                if (constant.Display is { } partial)
                {
                    // The suffix is lower-cased, so a display of "abc" becomes "abc (partially
                    // known)".
                    rows.Add(HoverRow.Unknown(label, partial + " (" + "Partially known".ToLowerInvariant() + ")"));
                    if (constant.UnresolvedReason is { } why)
                    {
                        rows.Add(HoverRow.Unknown("Why", why));
                    }
                }
                break;

            case HdlConstantValueState.Unknown:
                // A real default whose value is unavailable - e.g. an enum
                // parameter: the kind label already says it is an enum.
                rows.Add(HoverRow.Unknown(label, constant.Display ?? "Unknown"));
                if (constant.UnresolvedReason is { } why2)
                {
                    rows.Add(HoverRow.Unknown("Why", why2));
                }
                break;

            // These three states share the same "Unresolved" text; they differ only in the reason
            // shown under "Why".
            case HdlConstantValueState.Unresolved:
            case HdlConstantValueState.NotStaticallyEvaluable:
            case HdlConstantValueState.EvaluationFailed:
                rows.Add(HoverRow.Unknown(label, "Unresolved"));
                if (constant.UnresolvedReason is { } why3)
                {
                    rows.Add(HoverRow.Unknown("Why", why3));
                }
                break;

            case HdlConstantValueState.Stale:
                // A warning row with no label; the constant's fields are not shown at all.
                rows.Add(HoverRow.Warning("Analysis not current - run Check File (F7) to refresh symbol information."));
                break;
        }

        return rows;
    }

    // ----------------------------------------------------------------- Macro

    private static List<HoverRow> BuildMacroRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();
        // Non-macros get no rows. A macro always has at least the Body row, which shows "(empty)"
        // when there is no body text.
        if (info.Kind != HdlSymbolKind.Macro)
        {
            return rows;
        }

        // A macro signature, shown separately from the body.
        if (info.MacroSignature is { Length: > 0 } signature)
        {
            rows.Add(HoverRow.Normal("Signature", signature));
        }

        // Source text is shown, never executed.
        rows.Add(info.MacroBody is { Length: > 0 }
            ? HoverRow.Normal("Body", info.MacroBody!)
            : HoverRow.Unknown("Body", "(empty)"));

        if (info.MacroExpansion is { Length: > 0 } expansion)
        {
            rows.Add(HoverRow.Normal("Expands to", expansion));
        }

        return rows;
    }

    // -------------------------------------------------------------- Location

    private static List<HoverRow> BuildLocationRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();

        if (info.DeclarationAvailable && info.Declaration is { } location)
        {
            // File paths are compared ignoring case, so paths differing only in case count as the
            // same file.
            var sameFile = string.Equals(location.FilePath, info.FilePath, StringComparison.OrdinalIgnoreCase);
            rows.Add(HoverRow.Link("Declared at", location.ToDisplayText(sameFile)));
            // The payload can say why there is no location while still naming
            // one: an explicit-port declaration is both link and explanation.
            if (info.DeclarationNote is { } note)
            {
                // An empty label makes the note read as a continuation of the link row.
                rows.Add(HoverRow.Unknown("", note));
            }
        }
        else
        {
            // This branch always draws a Declared at row, falling back to a fixed sentence when
            // there is no note.
            rows.Add(HoverRow.Unknown("Declared at", info.DeclarationNote ?? "The current analysis recorded no declaration location"));
        }

        if (!string.IsNullOrEmpty(info.ScopePath))
        {
            rows.Add(HoverRow.Normal("Scope", info.ScopePath!));
        }

        return rows;
    }

    // ----------------------------------------------------------- Elaboration
    //
    // Written so that no fact reads as a relationship: "Effective", never
    // "Overridden by", never anything that names a cause. The instance path is
    // ordered before "Effective in" - it answers "which instance of this
    // module", not "what was decided".

    private static List<HoverRow> BuildElaborationRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();

        // Both conditions must hold: a ModuleType still shows the Module type row even when
        // elaboration is NotApplicable.
        if (info.ElaborationState == HdlElaborationState.NotApplicable && info.ModuleType is null)
        {
            // A port in a file that is not a module, or in a module with no
            // parent design element: there is nothing for elaboration to say,
            // and the orange "not elaborated" line would be simply wrong.
            return rows;
        }

        if (info.ModuleType is { } moduleType)
        {
            rows.Add(HoverRow.Normal("Module type", moduleType));
        }

        switch (info.ElaborationState)
        {
            case HdlElaborationState.Available:
                // Available with no paths draws nothing for the instance path.
                if (info.InstancePaths.Count > 0)
                {
                    foreach (var path in info.InstancePaths.Take(MaxInstancePathsOnCard))
                    {
                        rows.Add(HoverRow.Normal("Instance path", path));
                    }
                    if (info.InstancePaths.Count > MaxInstancePathsOnCard)
                    {
                        rows.Add(HoverRow.Normal(
                            "",
                            $"{info.InstancePaths.Count - MaxInstancePathsOnCard} more - open Design Inspector"));
                    }
                }
                break;

            case HdlElaborationState.NotElaborated:
                // Not an error, and not the same as failing to load: the
                // current top simply does not reach this instance.
                rows.Add(HoverRow.Unknown(
                    "Instance path",
                    "Not reached by the current top module"));
                break;

            case HdlElaborationState.Unavailable:
                rows.Add(HoverRow.Unknown("Instance path", "Elaboration unavailable"));
                break;
        }

        // Overrides are listed whatever the elaboration state is, capped like the instance paths.
        if (info.ParameterOverrides.Count > 0)
        {
            foreach (var over in info.ParameterOverrides.Take(MaxOverridesOnCard))
            {
                rows.Add(DescribeOverride(over));
            }
            if (info.ParameterOverrides.Count > MaxOverridesOnCard)
            {
                rows.Add(HoverRow.Normal(
                    "",
                    $"{info.ParameterOverrides.Count - MaxOverridesOnCard} more parameters - open Design Inspector"));
            }
        }

        // Effective values per instance, shown from a parameter's own
        // declaration.
        if (info.Kind == HdlSymbolKind.Parameter && info.EffectiveValues.Count > 0)
        {
            foreach (var effective in info.EffectiveValues.Take(MaxOverridesOnCard))
            {
                rows.Add(DescribeEffectiveValue(effective));
            }
            if (info.EffectiveValues.Count > MaxOverridesOnCard)
            {
                rows.Add(HoverRow.Normal(
                    "",
                    $"{info.EffectiveValues.Count - MaxOverridesOnCard} more instances - open Design Inspector"));
            }
        }

        return rows;
    }

    /// <summary>
    /// One effective parameter value, described as this parameter's value in
    /// that instance. The binding that decided it is named, and the "(default)"
    /// suffix appears only for the default - never for an explicit override.
    /// </summary>
    internal static HoverRow DescribeEffectiveValue(HdlParameterEffectiveValue effective)
    {
        var over = effective.Binding;
        // An empty instance path gives the bare label "Effective".
        var prefix = effective.InstancePath.Length > 0
            ? "Effective in " + effective.InstancePath
            : "Effective";

        string provenance;
        // IsExplicitOverride alone decides: a non-explicit binding reads "(default)" even when it
        // carries an OverrideExpression.
        if (!over.IsExplicitOverride)
        {
            provenance = " (default)";
        }
        else if (over.OverrideExpression is { Length: > 0 } expression)
        {
            // Expression "8", positional, gives " (override 8, positional)".
            provenance = " (override " + expression + (over.IsPositional ? ", positional" : "") + ")";
        }
        else
        {
            provenance = " (explicitly overridden)";
        }

        // Known without an EffectiveValue falls through to "Unknown".
        return over.EffectiveState switch
        {
            HdlSymbolInfoState.Known when over.EffectiveValue is { } value =>
                HoverRow.Normal(prefix, value + provenance),
            HdlSymbolInfoState.Unresolved =>
                HoverRow.Unknown(prefix, "Unresolved" + provenance),
            _ => HoverRow.Unknown(prefix, "Unknown" + provenance),
        };
    }

    /// <summary>
    /// One parameter binding, described as a fact about this symbol rather than
    /// as a cause. Declared default and explicit override are shown separately
    /// and labelled, and a default is never described as an override.
    /// Display-agnostic, so it is testable without a window.
    /// </summary>
    internal static HoverRow DescribeOverride(HdlParameterOverrideInfo over)
    {
        var parts = new List<string>();

        // A non-explicit binding with no default text adds no first part, so the row is just
        // "effective ...".
        if (over.IsExplicitOverride)
        {
            parts.Add(over.OverrideExpression is { Length: > 0 } expression
                ? "override " + expression + (over.IsPositional ? " (positional)" : "")
                : "explicitly overridden");
        }
        else if (over.DeclaredDefault is { Length: > 0 } defaultText)
        {
            parts.Add("default " + defaultText);
        }

        // The state words are lower-cased here so they read mid-sentence after "effective".
        parts.Add("effective " + (over.EffectiveState switch
        {
            HdlSymbolInfoState.Known when over.EffectiveValue is { } value => value,
            HdlSymbolInfoState.Unresolved => "Unresolved".ToLowerInvariant(),
            _ => "Unknown".ToLowerInvariant(),
        }));

        // A default of 8 with effective 16 reads "default 8 · effective 16".
        var text = string.Join(" · ", parts);

        // The row style follows EffectiveState only, not whether the binding is an override.
        return over.EffectiveState == HdlSymbolInfoState.Known
            ? HoverRow.Normal(over.Name, text)
            : HoverRow.Unknown(over.Name, text);
    }

    // ------------------------------------------------------------------ Usage

    private static List<HoverRow> BuildUsageRows(HdlSymbolInfo info)
    {
        var rows = new List<HoverRow>();
        var usage = info.Usage;

        if (!usage.Available)
        {
            // Absence of a basis is not the same thing as counts being
            // unavailable: a symbol with no information at all gets no line.
            if (usage.Basis == "Counts unavailable in the current analysis")
            {
                rows.Add(HoverRow.Unknown("Drivers", "Driver count unavailable"));
            }
            return rows;
        }

        // Drivers 2 with Incomplete evidence reads "2 known, more possible". Any evidence state
        // other than Complete or Incomplete reads "not established".
        var driverText = usage.DriverEvidence == HdlDriverEvidenceState.Complete
            ? usage.Drivers.ToString(CultureInfo.InvariantCulture)
            : usage.DriverEvidence == HdlDriverEvidenceState.Incomplete
                ? $"{usage.Drivers.ToString(CultureInfo.InvariantCulture)} known, more possible"
                : "not established";

        rows.Add(usage.DriverEvidence == HdlDriverEvidenceState.Complete
            ? HoverRow.Normal("Drivers", driverText)
            : HoverRow.Unknown("Drivers", driverText));

        // Readers are always shown when usage is available, even when the count is 0.
        rows.Add(HoverRow.Normal("Readers", usage.Readers.ToString(CultureInfo.InvariantCulture)));

        // Port connections appear only when there is at least one.
        if (usage.PortConnections > 0)
        {
            rows.Add(HoverRow.Normal("Port connections", usage.PortConnections.ToString(CultureInfo.InvariantCulture)));
        }

        if (usage.DriverEvidence != HdlDriverEvidenceState.Complete)
        {
            // Not redundant with the "Drivers" value: the value shows what was
            // established, this line names why it cannot be a total.
            rows.Add(HoverRow.Unknown(
                "",
                usage.DriverEvidence == HdlDriverEvidenceState.Incomplete
                    ? "Driver information incomplete - a connection could not be classified, so there may be more drivers than shown."
                    : "Driver information unavailable - a connection could not be classified, so RTLStation cannot say whether this signal is driven."));
        }

        // The basis is always the last usage row; IsPartial only switches it between the Unknown
        // and Notice styles.
        rows.Add(usage.IsPartial
            ? HoverRow.Unknown("", usage.Basis)
            : HoverRow.Notice(usage.Basis));

        return rows;
    }

    // ---------------------------------------------------------------- Helpers

    private static string FormatBits(int bits) => bits == 1 ? "1 bit" : $"{bits} bits";

    /// <summary>
    /// Null or empty detail gives the state alone; otherwise "Unknown - " plus the detail.
    /// </summary>
    private static string Detail(string state, string detail) =>
        string.IsNullOrEmpty(detail) ? state : state + " - " + detail;
}
