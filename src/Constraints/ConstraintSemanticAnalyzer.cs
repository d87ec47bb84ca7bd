/*
 * Turns loaded constraint files into a semantic result. Each file is parsed and its parse
 * diagnostics converted, then every get_ports query in the commands is resolved against the ports
 * of the project's top module. Analyze runs a fixed pipeline: parse all files, resolve the top
 * module, walk every command to fill shared lists of resolutions, port usages and pin assignments,
 * rebuild the design index with those usages, then report resolution defects, pin conflicts and
 * unpinned ports. Walking only gathers; every semantic diagnostic is produced after the walk, and
 * parse diagnostics always come first in the output.
 */
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.ConstraintEngine;
using TalnoLor.HdlEngine.Diagnostics;

namespace TalnoLor.Constraints;

/// <summary>
/// Cross-checks design constraints against the project's top module.
/// It only flags what it can PROVE: unresolved names, out-of-range bits, duplicate
/// assignments, and unpinned ports, each with the exact span of the constraint.
/// </summary>
internal static class ConstraintSemanticAnalyzer
{
    /// <summary>
    /// Caps how many port names are spelled out in the unpinned-port message.
    /// </summary>
    private const int MaxNamedUnpinnedPorts = 8;
    /// <summary>
    /// Caps the declaration links attached to that same unpinned-port finding, independently of the
    /// named list.
    /// </summary>
    private const int MaxUnpinnedPortLinks = 32;

    /// <summary>
    /// The role a <c>get_ports</c> query plays, which decides the message when it cannot resolve.
    /// </summary>
    private enum QueryRole
    {
        General,
        PinAssignment,
        Timing,
    }

    /// <summary>
    /// Runs the analysis. Malformed commands are skipped, and cancellation is honoured
    /// between files.
    /// </summary>
    public static ConstraintSemanticResult Analyze(
        RtlProject project,
        RtlProjectModuleIndex moduleIndex,
        IReadOnlyList<LoadedConstraintFile> files,
        CancellationToken cancellationToken = default)
    {
        // With no files there is no top-module lookup either; the shared empty result is returned
        // even when the project has a top module.
        if (files == null || files.Count == 0)
        {
            return ConstraintSemanticResult.Empty;
        }

        var entries = new List<ConstraintFileEntry>(files.Count);
        var diagnostics = new List<HdlSyntaxError>();
        foreach (LoadedConstraintFile file in files)
        {
            // Cancellation is checked only before each file, here and in the walk below; the
            // reporting steps after the walk always run to completion.
            cancellationToken.ThrowIfCancellationRequested();
            ConstraintDocument document = ConstraintParser.Parse(file.NormalizedPath, file.Text, file.Dialect);
            entries.Add(new ConstraintFileEntry(file.NormalizedPath, document));

            foreach (ConstraintParseDiagnostic parse in document.Diagnostics)
            {
                // A zero-length parse span is passed as null rather than 0, so the factory
                // receives no length at all.
                diagnostics.Add(HdlDiagnosticFactory.Constraint(
                    file.NormalizedPath, parse.Span.Line, parse.Span.Column,
                    parse.DiagnosticId, parse.Message,
                    parse.Span.Length > 0 ? parse.Span.Length : null));
            }
        }

        (ConstraintTopModuleState state, string? topName, IReadOnlyList<ConstraintTopPort> ports)
            = ResolveTopModule(project, moduleIndex);

        var usages = new List<ConstraintPortUsage>();
        var pins = new List<PinAssignment>();
        // Each pending entry pairs a resolution with the role of its enclosing command and its
        // file, so diagnostics can be raised after the whole walk.
        var pending = new List<(ConstraintPortResolution Resolution, QueryRole Role, string FilePath)>();

        // The index is built twice: first without usages so the queries can resolve,
        // then again with the usages collected from them.
        var index = new ConstraintDesignIndex(state, topName, ports, entries, Array.Empty<ConstraintPortUsage>());
        foreach (ConstraintFileEntry entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (ConstraintCommand command in entry.Document.Commands)
            {
                WalkCommand(command, entry.FilePath, index, usages, pins, pending);
            }
        }

        // Resolutions in pending were computed against the first index; only the reporting steps
        // and the returned result see this rebuilt one.
        index = new ConstraintDesignIndex(state, topName, ports, entries, usages);
        // Copying keeps the parse diagnostics ahead of the semantic findings appended next.
        var all = new List<HdlSyntaxError>(diagnostics);
        ReportResolutionFindings(pending, index, all);
        ReportPinConflicts(pins, all);
        ReportUnpinnedPorts(index, pins, all);

        return new ConstraintSemanticResult(index, all);
    }

    /// <summary>
    /// Reads the project's top module and forwards its declared ports in port order. A
    /// top module name with more than one definition that was not explicitly selected is
    /// reported ambiguous and resolves no ports.
    /// </summary>
    private static (ConstraintTopModuleState State, string? TopName, IReadOnlyList<ConstraintTopPort> Ports)
        ResolveTopModule(RtlProject project, RtlProjectModuleIndex moduleIndex)
    {
        string? effectiveName = RtlProjectModuleIndexBuilder.ResolveEffectiveTopModuleName(project, moduleIndex);
        if (string.IsNullOrEmpty(effectiveName))
        {
            return (ConstraintTopModuleState.NotSelected, null, Array.Empty<ConstraintTopPort>());
        }

        // Unlike NotSelected, NotFound still carries the name, so later messages can mention it.
        if (!moduleIndex.DefinitionsByName.TryGetValue(effectiveName, out List<RtlProjectModuleDefinition>? definitions)
            || definitions.Count == 0)
        {
            return (ConstraintTopModuleState.NotFound, effectiveName, Array.Empty<ConstraintTopPort>());
        }

        // Several definitions are accepted only when the name is in the explicitly selected set,
        // and in that case the first definition is used.
        if (definitions.Count > 1 && !moduleIndex.ExplicitlySelectedModules.Contains(effectiveName))
        {
            return (ConstraintTopModuleState.Ambiguous, effectiveName, Array.Empty<ConstraintTopPort>());
        }

        RtlProjectModuleDefinition top = definitions[0];
        // Without a complete port list, no ports are forwarded and the state records why.
        if (!top.HasCompletePortList)
        {
            return (ConstraintTopModuleState.PortListIncomplete, effectiveName, Array.Empty<ConstraintTopPort>());
        }

        // The top module's own parameter bindings feed the width calculation, so a port with a
        // parameterised width can still get concrete bounds.
        Dictionary<string, long?> bindings = RtlProjectElaborationService
            .GetOwnBindings(top, moduleIndex).Values;

        var ports = new List<ConstraintTopPort>(top.Ports.Count);
        foreach (RtlProjectPortDeclaration port in top.Ports)
        {
            (long Msb, long Lsb)? bounds = RtlProjectWidthCalculator.ComputePortBounds(
                port, bindings, top.ConstantFunctions);
            // Bounds are normalised to low and high whatever the declaration direction, so both
            // [7:0] and [0:7] yield 0 and 7. If the width cannot be computed, both stay null.
            ports.Add(new ConstraintTopPort(
                port.Name, port.Direction, top.FilePath, port.Line, port.Column,
                bounds is { } b ? Math.Min(b.Msb, b.Lsb) : null, bounds is { } c ? Math.Max(c.Msb, c.Lsb) : null));
        }

        return (ConstraintTopModuleState.Resolved, effectiveName, ports);
    }

    /// <summary>
    /// Walks a command, descending into every <c>[get_ports]</c> it nests. A
    /// <c>set_property</c> carrying a PACKAGE_PIN also records the pin assignment itself.
    /// </summary>
    private static void WalkCommand(
        ConstraintCommand command,
        string filePath,
        ConstraintDesignIndex index,
        List<ConstraintPortUsage> usages,
        List<PinAssignment> pins,
        List<(ConstraintPortResolution Resolution, QueryRole Role, string FilePath)> pending)
    {
        // A malformed command is dropped with everything nested in it, so its queries produce
        // neither usages nor diagnostics.
        if (command.IsMalformed)
        {
            return;
        }

        // Role and physical properties come from this command and are handed to get_ports queries
        // nested directly in it. A deeper nested command recomputes its own through the recursive
        // call.
        QueryRole role = RoleOf(command);
        PhysicalProperties physical = PhysicalPropertiesOf(command);

        // A bare top-level get_ports gets the General role and no properties, because RoleOf and
        // PhysicalPropertiesOf only react to other command kinds.
        if (command.Kind == ConstraintCommandKind.GetPorts)
        {
            CollectQueryNames(command, filePath, index, role, usages, pins, pending, physical);
            return;
        }

        foreach (ConstraintArgument argument in command.Arguments)
        {
            // Only arguments that are nested commands are examined; plain words of the outer
            // command are never treated as port queries.
            if (argument.NestedCommand is { } nested)
            {
                if (nested.Kind == ConstraintCommandKind.GetPorts)
                {
                    CollectQueryNames(nested, filePath, index, role, usages, pins, pending, physical);
                }
                else
                {
                    WalkCommand(nested, filePath, index, usages, pins, pending);
                }
            }
        }
    }

    /// <summary>
    /// Resolves every name a <c>get_ports</c> query passes in its positional arguments,
    /// plus the usage and pin-assignment record it produces. A query with an unsupported
    /// option is skipped entirely.
    /// </summary>
    private static void CollectQueryNames(
        ConstraintCommand getPorts,
        string filePath,
        ConstraintDesignIndex index,
        QueryRole role,
        List<ConstraintPortUsage> usages,
        List<PinAssignment> pins,
        List<(ConstraintPortResolution, QueryRole, string)> pending,
        PhysicalProperties physical)
    {
        string? pinValue = physical.PackagePin;

        // An unsupported option skips the whole query, so none of its names reach pending, usages
        // or pins.
        if (ConstraintQueryMatcher.HasUnsupportedOption(getPorts))
        {
            return;
        }

        foreach (ConstraintArgument argument in getPorts.PositionalArguments)
        {
            // Names are read only from word and braced arguments; other argument kinds are
            // ignored.
            if (argument.Kind is not (ConstraintArgumentKind.Word or ConstraintArgumentKind.Braced))
            {
                continue;
            }

            foreach (ConstraintQueryName query in ConstraintQueryMatcher.NamesIn(argument))
            {
                ConstraintPortResolution resolution = index.Resolve(query);
                // Every name is queued, pattern or not. ReportResolutionFindings later drops
                // patterns and any resolution that is not a provable defect.
                pending.Add((resolution, role, filePath));

                // The split yields a base name and bit index. Usages and pin records are added
                // only when the base is a non-empty literal, not a pattern.
                ConstraintQueryTarget target = ConstraintQueryMatcher.SplitBitSelect(query.Text);
                if (target.BaseName.Length > 0 && ConstraintQueryMatcher.IsLiteral(target.BaseName))
                {
                    // The pin value and IO standard come from the enclosing set_property, so an
                    // IOSTANDARD-only command still records its standard on a General usage.
                    usages.Add(new ConstraintPortUsage(
                        target.BaseName, filePath, getPorts.Name, SummaryFor(role, pinValue),
                        query.Span, query.Text, target.BitIndex, pinValue, physical.IoStandard));
                }

                // A pin record keeps the full query text as PortName and the stripped base
                // separately. Bits of one bus are therefore distinct ports for conflict checks but
                // share a base for the unpinned check.
                if (role == QueryRole.PinAssignment && pinValue is { Length: > 0 })
                {
                    if (target.BaseName.Length > 0 && ConstraintQueryMatcher.IsLiteral(target.BaseName))
                    {
                        pins.Add(new PinAssignment(query.Text, target.BaseName, pinValue, filePath, query.Span));
                    }
                }
            }
        }
    }

    /// <summary>
    /// set_property becomes a pin assignment only when it carries a non-empty PACKAGE_PIN; one that
    /// only sets IOSTANDARD stays General. Clock and input/output delay commands are Timing.
    /// </summary>
    private static QueryRole RoleOf(ConstraintCommand command)
    {
        return command.Kind switch
        {
            ConstraintCommandKind.SetProperty
                when PhysicalPropertiesOf(command).PackagePin is not null => QueryRole.PinAssignment,
            ConstraintCommandKind.CreateClock
                or ConstraintCommandKind.SetInputDelay or ConstraintCommandKind.SetOutputDelay
                => QueryRole.Timing,
            _ => QueryRole.General,
        };
    }

    /// <summary>
    /// Reads the PACKAGE_PIN and IOSTANDARD properties, case-insensitively, from a
    /// <c>set_property</c> command; the first non-empty occurrence of each wins.
    /// </summary>
    private static PhysicalProperties PhysicalPropertiesOf(ConstraintCommand command)
    {
        if (command.Kind != ConstraintCommandKind.SetProperty)
        {
            return PhysicalProperties.None;
        }

        string? packagePin = null;
        string? ioStandard = null;
        foreach (ConstraintProperty property in ConstraintPropertyReader.PropertiesOf(command))
        {
            // Empty values are skipped, so a later non-empty occurrence of the same property can
            // still win.
            if (property.Value.Length == 0)
            {
                continue;
            }

            if (packagePin is null && string.Equals(property.Name, "PACKAGE_PIN", StringComparison.OrdinalIgnoreCase))
            {
                packagePin = property.Value;
            }
            else if (ioStandard is null && string.Equals(property.Name, "IOSTANDARD", StringComparison.OrdinalIgnoreCase))
            {
                ioStandard = property.Value;
            }
        }

        return new PhysicalProperties(packagePin, ioStandard);
    }

    /// <summary>
    /// Short description stored on each usage. For example, a pin assignment with value A1 gives
    /// "pin A1".
    /// </summary>
    private static string SummaryFor(QueryRole role, string? pinValue) => role switch
    {
        QueryRole.PinAssignment => pinValue is { Length: > 0 } ? "pin " + pinValue : "pin assignment",
        QueryRole.Timing => "timing constraint",
        _ => "constraint",
    };

    /// <summary>
    /// Turns unresolved and out-of-range names into diagnostics. Only provable defects of
    /// queries that are not patterns are reported.
    /// </summary>
    private static void ReportResolutionFindings(
        List<(ConstraintPortResolution Resolution, QueryRole Role, string FilePath)> pending,
        ConstraintDesignIndex index,
        List<HdlSyntaxError> diagnostics)
    {
        foreach ((ConstraintPortResolution resolution, QueryRole role, string filePath) in pending)
        {
            if (!resolution.IsProvableDefect || resolution.IsPattern)
            {
                continue;
            }

            ConstraintSpan span = resolution.Query.Span;

            // Out-of-range findings use CSTR0012 whatever the role, and always name and link the
            // first match's declaration.
            if (resolution.State == ConstraintPortResolutionState.OutOfRange)
            {
                (long msb, long lsb) = resolution.Bounds!.Value;
                string portName = resolution.Matches[0].PortName;
                diagnostics.Add(HdlDiagnosticFactory.ConstraintSemantic(
                    filePath, span.Line, span.Column,
                    "CSTR0012",
                    string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"Bit {resolution.BitIndex} is outside the declared range of port '{portName}' " +
                        $"([{lsb}:{msb}])."),
                    span.Length,
                    DeclarationLinkFor(resolution.Matches[0]),
                    [portName]));
                continue;
            }

            // Unresolved names get an ID by role: CSTR0007 under a pin assignment, CSTR0011 under
            // a timing command, and CSTR0006 otherwise.
            string id = role switch
            {
                QueryRole.PinAssignment => "CSTR0007",
                QueryRole.Timing => "CSTR0011",
                _ => "CSTR0006",
            };

            string message = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"The top module '{index.TopModuleName}' does not declare a port named " +
                $"'{resolution.Query.Text}'.");
            // When the index offers a near miss, it is appended to the message as a hint.
            string? nearMiss = resolution.NearMiss;
            if (nearMiss is { Length: > 0 })
            {
                message += $" It declares '{nearMiss}'.";
            }

            diagnostics.Add(HdlDiagnosticFactory.ConstraintSemantic(
                filePath, span.Line, span.Column, id, message, span.Length,
                null, [resolution.Query.Text]));
        }
    }

    /// <summary>
    /// The same physical pin assigned twice, or one port assigned two different pins,
    /// reported on the second (and later) assignment with a link to the first.
    /// </summary>
    private static void ReportPinConflicts(List<PinAssignment> pins, List<HdlSyntaxError> diagnostics)
    {
        // Port keys compare ordinally and pin keys ignore case, so pins A1 and a1 count as the
        // same pin.
        var byPort = new Dictionary<string, PinAssignment>(StringComparer.Ordinal);
        var byPin = new Dictionary<string, PinAssignment>(StringComparer.OrdinalIgnoreCase);

        // Consider the sequence led→A1, led→B2, sw→a1. The second assignment raises CSTR0008
        // against the first, and the third raises CSTR0009 because a1 matches led's A1.
        foreach (PinAssignment pin in pins)
        {
            // Only the first assignment per port and per pin is stored, so every later one is
            // compared with that first one, never with the latest. Repeating the same port and pin
            // pair raises nothing.
            if (byPort.TryGetValue(pin.PortName, out PinAssignment? first))
            {
                if (!string.Equals(first.PinValue, pin.PinValue, StringComparison.OrdinalIgnoreCase))
                {
                    diagnostics.Add(HdlDiagnosticFactory.ConstraintSemantic(
                        pin.FilePath, pin.Span.Line, pin.Span.Column,
                        "CSTR0008",
                        $"Port '{pin.PortName}' is assigned pin {pin.PinValue} here and pin {first.PinValue} earlier.",
                        pin.Span.Length,
                        [ConstraintLink(first, $"Port '{first.PortName}' is assigned pin {first.PinValue} here.")],
                        [pin.PortName]));
                }
            }
            else
            {
                byPort[pin.PortName] = pin;
            }

            if (byPin.TryGetValue(pin.PinValue, out PinAssignment? firstOnPin))
            {
                if (!string.Equals(firstOnPin.PortName, pin.PortName, StringComparison.Ordinal))
                {
                    diagnostics.Add(HdlDiagnosticFactory.ConstraintSemantic(
                        pin.FilePath, pin.Span.Line, pin.Span.Column,
                        "CSTR0009",
                        $"Pin {pin.PinValue} is assigned to port '{pin.PortName}' here and to port " +
                        $"'{firstOnPin.PortName}' earlier.",
                        pin.Span.Length,
                        [ConstraintLink(firstOnPin, $"Pin {firstOnPin.PinValue} is assigned to port '{firstOnPin.PortName}' here.")],
                        [pin.PinValue]));
                }
            }
            else
            {
                byPin[pin.PinValue] = pin;
            }
        }
    }

    /// <summary>
    /// Top-level ports no constraint assigns a package pin to. Requires that the index can
    /// prove a port's absence and that at least one pin is assigned; the finding anchors on
    /// the first pin assignment and links back to the unpinned ports.
    /// </summary>
    private static void ReportUnpinnedPorts(
        ConstraintDesignIndex index,
        List<PinAssignment> pins,
        List<HdlSyntaxError> diagnostics)
    {
        // Nothing is reported unless the index can prove absence and at least one pin is assigned;
        // constraints with no PACKAGE_PIN at all get no unpinned-port finding.
        if (!index.CanProvePortAbsence || pins.Count == 0)
        {
            return;
        }

        // Base names are compared, so pinning any single bit of a bus marks the whole port as
        // pinned.
        var pinned = new HashSet<string>(pins.Select(p => p.BasePortName), StringComparer.Ordinal);
        var unpinned = index.TopPorts.Where(p => !pinned.Contains(p.Name)).ToList();
        if (unpinned.Count == 0)
        {
            return;
        }

        // The anchor is the first pin assignment collected, which follows file order and then
        // command order.
        PinAssignment anchor = pins[0];
        string namedList = string.Join(", ", unpinned.Take(MaxNamedUnpinnedPorts).Select(p => "'" + p.Name + "'"));
        // Up to eight names are listed. With twelve unpinned ports, for example, the message
        // states the count 12 and names the first eight.
        string message = unpinned.Count > MaxNamedUnpinnedPorts
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{unpinned.Count} top-level ports have no PACKAGE_PIN assignment, including {namedList}.")
            : "These top-level ports have no PACKAGE_PIN assignment: " + namedList + ".";

        // Links are capped at 32 independently, so they can cover more ports than the message
        // names.
        IEnumerable<HdlRelatedLocation> links = unpinned.Take(MaxUnpinnedPortLinks).Select(port => new HdlRelatedLocation(
            "portDefinition", port.FilePath, port.Line, port.Column,
            "Port '" + port.Name + "' is declared here."));

        diagnostics.Add(HdlDiagnosticFactory.ConstraintSemantic(
            anchor.FilePath, anchor.Span.Line, anchor.Span.Column,
            "CSTR0010",
            message, anchor.Span.Length, links,
            [index.TopModuleName ?? ""]));
    }

    /// <summary>
    /// Single-element array for the out-of-range finding, pointing at the matched port's
    /// declaration.
    /// </summary>
    private static HdlRelatedLocation[] DeclarationLinkFor(ConstraintPortMatch match) =>
    [
        new(
            "portDefinition", match.FilePath, match.Line, match.Column,
            "Port '" + match.PortName + "' is declared here.")
    ];

    /// <summary>
    /// Points back at an earlier pin assignment, carrying its span length so the link covers the
    /// whole query text.
    /// </summary>
    private static HdlRelatedLocation ConstraintLink(PinAssignment assignment, string message) =>
        new(
            "constraintAssignment", assignment.FilePath,
            assignment.Span.Line, assignment.Span.Column, message,
            assignment.Span.Length);

    /// <summary>
    /// PortName is the full query text including any bit select; BasePortName is the part without
    /// it.
    /// </summary>
    private sealed record PinAssignment(
        string PortName,
        string BasePortName,
        string PinValue,
        string FilePath,
        ConstraintSpan Span);

    private readonly record struct PhysicalProperties(string? PackagePin, string? IoStandard)
    {
        /// <summary>
        /// Returned for any command that is not set_property, with both properties null.
        /// </summary>
        public static readonly PhysicalProperties None = new(null, null);
    }

}
