/*
 * Builds the flat list of rows the Inspector panel draws for a snapshot's references, trace and
 * connectivity views. Each Build method starts a fresh list, adds header rows, then appends child
 * rows. A Build method returns an empty list when the snapshot has nothing for its view. A
 * collapsible section is a header row carrying a key: the optional section state is asked
 * IsExpanded with that key, and a missing state counts as expanded. A collapsed section keeps its
 * header, count included, but adds none of its rows.
 */
using System.Globalization;

namespace TalnoLor.Inspector;

/// <summary>
/// Turns a snapshot into the rows the panel draws.
///
/// The references total is the total of reference records. When the files are
/// divided, each file header also says how many records sit below it.
///
/// Instance connectivity comes from what the instantiation connects to, read
/// as written: nothing is inferred, and the declared directions decide only
/// where a name sits in a group.
///
/// A section's expanded state comes from an optional
/// <see cref="InspectorSectionViewState"/>. Omitting it means expanded.
/// </summary>
internal static class InspectorListRowBuilder
{
    /// <summary>
    /// Heading text of the REFERENCES section. References files are divided
    /// <em>inside</em> that section and carry keys with
    /// <see cref="ReferenceFileKeyPrefix"/>.
    /// </summary>
    internal const string ReferencesHeaderKey = "REFERENCES";

    internal const string ReferenceFileKeyPrefix = "refs:";

    public static List<InspectorListRow> BuildReferences(
        InspectorSnapshot snapshot, InspectorSectionViewState? sections = null)
    {
        var references = snapshot.References;
        // Zero references yield no rows at all, not even the section header.
        if (references.TotalCount == 0) return new List<InspectorListRow>();

        // Files get their own collapsible headers only when records come from more than one file.
        // A single group is listed straight under the section header.
        bool divided = references.Groups.Count > 1;
        // The capacity covers the records, the section header and one header per file. Scope
        // headings added later can grow the list past it.
        var rows = new List<InspectorListRow>(
            references.Rows.Count + 1 + (divided ? references.Groups.Count : 0));

        // For example, a TotalCount of 1 gives "REFERENCES - 1 reference", and 5 gives "REFERENCES
        // - 5 references".
        string header = string.Create(CultureInfo.InvariantCulture,
            $"{ReferencesHeaderKey} - {references.TotalCount} "
            + $"{(references.TotalCount == 1 ? "reference" : "references")}");
        // When the records are divided, the file count is appended. For example, 5 records across
        // 3 files gives "REFERENCES - 5 references in 3 files".
        rows.Add(new InspectorHeaderRow(
            text: divided
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{header} in {references.Groups.Count} files")
                : header,
            note: references.CompletenessNote));

        if (!divided)
        {
            // An undivided list adds the records as they are. Scope headings are applied only
            // inside divided file groups.
            foreach (var row in references.Rows) rows.Add(new InspectorReferenceListRow(row));
            return rows;
        }

        foreach (var group in references.Groups)
        {
            // Each file is looked up by its own group key, so collapsing one file leaves the
            // others open.
            bool expanded = sections?.IsExpanded(group.Key) ?? true;
            rows.Add(new InspectorHeaderRow(
                text: string.Create(CultureInfo.InvariantCulture,
                    $"{group.FileName} ({group.Rows.Count})"),
                note: null,
                key: group.Key,
                expanded: expanded));
            if (!expanded) continue;

            AddRowsByScope(rows, group.Rows);
        }
        return rows;
    }

    /// <summary>
    /// Reference records in document order, with the rule that a reference
    /// carries its own context: when a file's records span more than one
    /// scope, a scope heading is shown above each run of records in that scope
    /// rather than repeated beside every row. A single shared scope is unchanged.
    /// </summary>
    internal static void AddRowsByScope(
        List<InspectorListRow> rows, IReadOnlyList<InspectorReferenceRow> fileRows)
    {
        // This first pass collects the distinct scope headings with ordinal comparison. It only
        // decides whether headings are needed; the second pass emits them.
        var headings = new List<string>();
        foreach (var row in fileRows)
        {
            string heading = ScopeHeading(row.ScopePath);
            if (!headings.Contains(heading, StringComparer.Ordinal)) headings.Add(heading);
        }

        // With zero or one distinct heading, the records are added with no heading row. This
        // includes an empty file.
        if (headings.Count <= 1)
        {
            foreach (var row in fileRows) rows.Add(new InspectorReferenceListRow(row));
            return;
        }

        // current starts as null, so the first record always opens a heading. After that, a
        // heading row is added each time the scope differs from the previous record's. A scope
        // that returns later is headed again: scopes A, A, B, A give the headings A, B, A.
        string? current = null;
        foreach (var row in fileRows)
        {
            string heading = ScopeHeading(row.ScopePath);
            if (!string.Equals(heading, current, StringComparison.Ordinal))
            {
                current = heading;
                rows.Add(new InspectorHeaderRow(heading));
            }
            rows.Add(new InspectorReferenceListRow(row));
        }
    }

    /// <summary>
    /// The declaration a reference is inside, without its line — the file
    /// group heading already names the file.
    /// </summary>
    internal static string ScopeHeading(string? scopePath)
    {
        // Null and empty scopes share one placeholder heading, so records without a scope group
        // together.
        if (string.IsNullOrEmpty(scopePath)) return "scope not recorded";

        int separator = scopePath.IndexOf(" › ", StringComparison.Ordinal);
        return separator < 0 ? scopePath : scopePath[..separator];
    }

    public static List<InspectorListRow> BuildTrace(InspectorSnapshot snapshot)
    {
        var trace = snapshot.Trace;
        // An absent trace yields no rows.
        if (!trace.IsPresent) return new List<InspectorListRow>();

        // The shared arrow glyph separates consecutive causal links, so the
        // sequence reads as a causal chain rather than a numbered list.
        var rows = new List<InspectorListRow>(trace.Steps.Count * 2 + 6);

        // An unavailable trace says why, once, and stops there.
        string? unavailable = trace.UnavailableReason;
        // The reason counts only when it is non-empty. Once it is shown, the steps, the limit note
        // and the other notes are all skipped.
        if (unavailable is { Length: > 0 })
        {
            rows.Add(new InspectorNoteRow(unavailable));
            return rows;
        }

        // afterLink is false for the first step, so no arrow comes before it. Every later step
        // gets an arrow at its own depth unless it is a notice or starts a branch.
        bool afterLink = false;
        foreach (var step in trace.Steps)
        {
            if (afterLink && !step.IsNotice && !step.IsBranchStart)
                rows.Add(new InspectorTraceArrowRow(step.Depth));
            rows.Add(new InspectorTraceListRow(step));
            afterLink = true;
        }

        // The limit note and then the general notes follow all steps, in that order.
        string? limitNote = trace.LimitNote;
        if (limitNote is { Length: > 0 }) rows.Add(new InspectorNoteRow(limitNote));

        foreach (string note in trace.Notes) rows.Add(new InspectorNoteRow(note));
        return rows;
    }

    /// <summary>
    /// Adds a group of ports per direction. A null
    /// <paramref name="directionOf"/> answer is ordinary: those ports are
    /// gathered under OTHER PORTS rather than guessed at a direction.
    /// </summary>
    private static void AppendDirectionGroups<T>(
        List<InspectorListRow> rows,
        IReadOnlyList<T> ports,
        Func<T, string?> directionOf,
        Func<T, InspectorListRow> rowOf,
        string note,
        InspectorSectionViewState? sections = null)
    {
        // (display header, direction)
        (string Header, string? Direction)[] groups =
        {
            ("INPUTS", "input"),
            ("OUTPUTS", "output"),
            ("INOUTS", "inout"),
            ("OTHER PORTS", null),
        };

        // first makes only the first group that is actually shown carry the note. For example, if
        // there are no inputs, the note moves to OUTPUTS.
        bool first = true;
        foreach (var (header, direction) in groups)
        {
            var matching = new List<T>();
            foreach (var port in ports)
            {
                string? portDirection = directionOf(port);
                // OTHER PORTS takes every port whose direction is null or is not exactly one of
                // the three lowercase strings, so each port lands in exactly one group. Matching
                // is ordinal, so a direction of "Input" goes to OTHER PORTS.
                bool belongs = direction is null
                    ? portDirection is not ("input" or "output" or "inout")
                    : string.Equals(portDirection, direction, StringComparison.Ordinal);
                if (belongs) matching.Add(port);
            }
            // A direction with no ports gets no header.
            if (matching.Count == 0) continue;

            // The key is the bare header text, such as "INPUTS". The instance and module views use
            // the same keys, so one section state collapses both views' groups alike.
            bool expanded = sections?.IsExpanded(header) ?? true;
            rows.Add(new InspectorHeaderRow(
                text: string.Create(CultureInfo.InvariantCulture,
                    $"{header} ({matching.Count})"),
                note: first ? note : null,
                key: header,
                expanded: expanded));
            // first is cleared before the collapse check, so a collapsed first group still keeps
            // the note.
            first = false;
            if (!expanded) continue;

            foreach (var port in matching) rows.Add(rowOf(port));
        }
    }

    public static List<InspectorListRow> BuildConnectivity(
        InspectorSnapshot snapshot, InspectorSectionViewState? sections = null)
    {
        // Instance connectivity takes precedence. The module summary is used only when there is no
        // instance connectivity, and an empty list is returned when neither is present.
        if (snapshot.Connectivity.IsPresent)
            return BuildInstanceConnectivity(snapshot.Connectivity, sections);

        if (snapshot.ModuleSummary.IsPresent)
            return BuildModuleSummary(snapshot.ModuleSummary, snapshot.Ports,
                snapshot.PortsNote, sections);

        return new List<InspectorListRow>();
    }

    // ---- Instance connectivity -----------------------------------------

    private static List<InspectorListRow> BuildInstanceConnectivity(
        InspectorInstanceConnectivity instance, InspectorSectionViewState? sections = null)
    {
        var rows = new List<InspectorListRow>
        {
            new InspectorHeaderRow(
                text: "INSTANCE",
                note: "Values come from static elaboration of the project source. "
                    + "Elaboration resolves parameters and widths; it does not execute the design, "
                    + "and says nothing about behaviour at run time."),
            new InspectorFactRow("Hierarchical path", instance.PathText,
                instance.HasHierarchicalPath ? instance.HierarchicalPath : null, null,
                accessibleName: instance.AccessibleName),
            new InspectorFactRow(
                "Module type", instance.ModuleType, instance.ModuleType,
                instance.DefinitionSite,
                $"Module type {instance.ModuleType}. Activate to go to its declaration."),
        };
        // Parent module and enclosing IP component are added only when they are non-empty.
        if (instance.ParentModuleName is { Length: > 0 } parent)
            rows.Add(new InspectorFactRow("Instantiated in", parent, parent));
        if (instance.EnclosingIpComponent is { Length: > 0 } ip)
            rows.Add(new InspectorFactRow("Inside IP component", ip, ip));

        // The instantiation site row appears only when the site can be navigated to.
        if (instance.InstanceSite is { IsNavigable: true } site)
        {
            rows.Add(new InspectorFactRow(
                "Instantiated at", site.DisplayText, site.CopyText, site,
                $"Instantiation site, {site.AccessibleName}. Activate to go there."));
        }

        // Without mappings, a note takes the place of the direction groups. Diagnostics are still
        // appended afterwards.
        if (instance.PortMappings.Count == 0)
        {
            rows.Add(new InspectorNoteRow(
                "No port mapping was established for this instance."));
        }
        else
        {
            // When the instance has a non-empty ports note, it goes in front of the fixed sentence
            // about how connections are read. Otherwise only the fixed sentence is used.
            AppendDirectionGroups(rows, instance.PortMappings,
                mapping => mapping.Direction,
                mapping => new InspectorPortMappingListRow(mapping),
                note: instance.PortsNote is { Length: > 0 } portsNote
                    ? portsNote + " Connections are read from the instantiation as written. "
                        + "RTLStation reports them; it does not check here whether a connection is correct."
                    : "Connections are read from the instantiation as written. "
                        + "RTLStation reports them; it does not check here whether a connection is correct.",
                sections: sections);
        }

        AppendDiagnostics(rows, instance.Diagnostics, "Related diagnostics", sections);
        return rows;
    }

    // ---- Module summary -------------------------------------------------

    private static List<InspectorListRow> BuildModuleSummary(
        InspectorModuleSummary summary,
        IReadOnlyList<InspectorPortSummary> ports,
        string? portsNote,
        InspectorSectionViewState? sections = null)
    {
        // The module header carries the summary's completeness note, followed by the instance and
        // diagnostic count facts.
        var rows = new List<InspectorListRow>
        {
            new InspectorHeaderRow(text: "MODULE", note: summary.CompletenessNote),
            new InspectorFactRow("Instances", summary.InstanceCountText),
            new InspectorFactRow("Diagnostics", summary.DiagnosticCountText),
        };

        // Ports are grouped with the same direction rules and section keys as an instance's port
        // mappings.
        AppendDirectionGroups(rows, ports,
            port => port.Direction, port => InspectorPortRow.For(port), portsNote!, sections);

        // The four instance sections always appear in this order, and each is left out when it is
        // empty.
        AppendInstances(rows, summary.KnownInstances, "KNOWN INSTANCES",
            "Every instance of this module the current elaboration produced. "
            + "Activate one to go to its instantiation.", sections);
        AppendInstances(rows, summary.DirectChildren, "DIRECT CHILD INSTANCES",
            "Instances this module itself contains. "
            + "Direct children only - the Inspector does not walk the hierarchy below them.", sections);
        AppendInstances(rows, summary.UnresolvedChildren, "UNRESOLVED CHILD MODULES",
            "Instantiated here, but no project file declares the module. "
            + "These are not elaborated instances.", sections);
        AppendInstances(rows, summary.IpComponentChildren, "IP COMPONENT CHILD MODULES",
            "Marked as IP components: their internals are treated as a black box. "
            + "Not missing files.", sections);

        // Packages and interfaces are listed as fact rows with an empty label, one row per name.
        AppendNames(rows, summary.ReferencedPackages, "REFERENCED PACKAGES",
            "From this module's own import declarations.", sections);
        AppendNames(rows, summary.ReferencedInterfaces, "REFERENCED INTERFACES",
            "Interface design units this module instantiates.", sections);

        AppendDiagnostics(rows, summary.Diagnostics, "Diagnostics reported for this module", sections);
        return rows;
    }

    private static void AppendInstances(
        List<InspectorListRow> rows,
        IReadOnlyList<InspectorInstanceRow> instances,
        string header,
        string note,
        InspectorSectionViewState? sections = null)
    {
        // An empty list adds nothing, not even a header.
        if (instances.Count == 0) return;

        // The header text doubles as the section key, so each instance section collapses
        // independently.
        bool expanded = sections?.IsExpanded(header) ?? true;
        rows.Add(new InspectorHeaderRow(
            text: string.Create(CultureInfo.InvariantCulture, $"{header} ({instances.Count})"),
            note: note, key: header, expanded: expanded));
        if (!expanded) return;

        foreach (var instance in instances) rows.Add(new InspectorInstanceListRow(instance));
    }

    private static void AppendNames(
        List<InspectorListRow> rows,
        IReadOnlyList<string> names,
        string header,
        string note,
        InspectorSectionViewState? sections = null)
    {
        // As with instances, an empty list adds no header, and the header text is the section key.
        if (names.Count == 0) return;

        bool expanded = sections?.IsExpanded(header) ?? true;
        rows.Add(new InspectorHeaderRow(
            text: string.Create(CultureInfo.InvariantCulture, $"{header} ({names.Count})"),
            note: note, key: header, expanded: expanded));
        if (!expanded) return;

        foreach (string name in names) rows.Add(new InspectorFactRow("", name, name));
    }

    private static void AppendDiagnostics(
        List<InspectorListRow> rows,
        IReadOnlyList<InspectorDiagnosticRow> diagnostics,
        string header,
        InspectorSectionViewState? sections = null)
    {
        if (diagnostics.Count == 0) return;

        // The caption is upper-cased for both the heading and the key. For example, two related
        // diagnostics give "RELATED DIAGNOSTICS (2)". The instance and module views therefore use
        // different keys and collapse separately.
        string key = header.ToUpperInvariant();
        bool expanded = sections?.IsExpanded(key) ?? true;
        rows.Add(new InspectorHeaderRow(
            text: string.Create(CultureInfo.InvariantCulture,
                $"{key} ({diagnostics.Count})"),
            note: "Existing results from the analysis pipeline. "
                + "The Inspector reports them; it does not produce diagnostics of its own.",
            key: key, expanded: expanded));
        if (!expanded) return;

        foreach (var diagnostic in diagnostics)
            rows.Add(new InspectorDiagnosticListRow(diagnostic));
    }
}
