namespace TalnoLor;

/// <summary>
/// Converts project-panel state into the names and hints read through UI
/// Automation.
/// </summary>
internal static class ProjectPanelAccessibility
{
    /// <summary>
    /// The automation name for a section header: title, expansion state and
    /// item count.
    /// </summary>
    public static string SectionName(ProjectPanelSection section, bool isExpanded, int itemCount)
    {
        string state = isExpanded ? "expanded" : "collapsed";
        // Zero and many both keep the plural, e.g. "0 files" and "3 files", while one gives "1
        // file".
        string noun = Pluralize(ProjectPanelSectionCatalog.ItemNoun(section), itemCount);
        return $"{ProjectPanelSectionCatalog.Title(section)} section, {state}, {itemCount} {noun}";
    }

    private static string Pluralize(string plural, int count)
    {
        if (count != 1)
            return plural;

        // The catalogue stores plurals; a single item is spelled out in the
        // singular.
        if (plural.EndsWith("ies", StringComparison.Ordinal))
            return plural[..^3] + "y";
        if (plural.EndsWith('s'))
            return plural[..^1];
        return plural;
    }

    /// <summary>
    /// The name a screen reader announces for a hierarchy row: module,
    /// instance and state in one utterance. Info severity is omitted.
    /// </summary>
    public static string RowName(ProjectRowPresentation row)
    {
        // Reading order is lead phrase, type, state flags, then severity. E.g. "Instance u1,
        // module adder, duplicate definition, error".
        var parts = new List<string>(4)
        {
            Lead(row),
        };

        if (row.TypeText is not null)
            parts.Add("module " + row.TypeText);

        if (row.State.HasFlag(ProjectRowState.DuplicateDefinition))
            parts.Add("duplicate definition");
        if (row.State.HasFlag(ProjectRowState.PinnedDefinition))
            parts.Add("declaration chosen by you");
        if (row.State.HasFlag(ProjectRowState.InsideIpComponent))
            parts.Add("inside IP component");

        string? severity = SeverityWord(row.Severity);
        if (severity is not null)
            parts.Add(severity);

        return string.Join(", ", parts);
    }

    /// <summary>
    /// The row's lead phrase, chosen by the row's identity state.
    /// </summary>
    private static string Lead(ProjectRowPresentation row)
    {
        // The phrase is chosen only from the identity part of the state. Unresolved reads as a
        // module or an instance depending on whether a type is known.
        return ProjectRowStateResolver.IdentityOf(row.State) switch
        {
            ProjectRowState.TopModule              => "Top module, " + row.PrimaryText,
            ProjectRowState.Missing                => "Missing source file, " + row.PrimaryText,
            ProjectRowState.SupportRoleFile        => "Project support file, " + row.PrimaryText,
            ProjectRowState.TestFile               => "Test file, " + row.PrimaryText,
            ProjectRowState.SupportedFile          => "Supported file, " + row.PrimaryText,
            ProjectRowState.Inactive               => "File not in active design, " + row.PrimaryText,
            ProjectRowState.Unresolved             => row.TypeText is null
                                                      ? "Unresolved module, " + row.PrimaryText
                                                      : "Unresolved instance, " + row.PrimaryText,
            ProjectRowState.UnresolvedReference    => "Instantiation of an unresolved module, " + row.PrimaryText,
            ProjectRowState.IpComponent            => "IP component, " + row.PrimaryText,
            ProjectRowState.IpComponentReference   => "Instantiation of an IP component, " + row.PrimaryText,
            ProjectRowState.Circular               => "Circular instantiation, " + row.PrimaryText,
            ProjectRowState.LibraryOnly            => "Library-only module, " + row.PrimaryText,
            ProjectRowState.Disconnected           => "Module not reachable from the top, " + row.PrimaryText,
            _ when row.TypeText is not null        => "Instance " + row.PrimaryText,
            _                                      => "Module " + row.PrimaryText,
        };
    }

    /// <summary>Null for Info.</summary>
    private static string? SeverityWord(ProjectRowSeverity severity) => severity switch
    {
        ProjectRowSeverity.Warning => "warning",
        ProjectRowSeverity.Error => "error",
        _ => null,
    };

    /// <summary>
    /// The empty-state block as one reading: the prompt and, when there is
    /// one, the action that escapes it.
    /// </summary>
    public static string EmptyStateName(string message, string? actionLabel)
    {
        return actionLabel is null ? message : message + " " + actionLabel;
    }

    /// <summary>
    /// The automation name for a definition leaf under an ambiguous module,
    /// e.g. <c>adder definition, adder.v line 12, not used for hierarchy</c>.
    /// </summary>
    public static string DefinitionLeafName(string moduleName, string fileName, int line, bool isSelected)
    {
        string chosen = isSelected ? "used for hierarchy" : "not used for hierarchy";
        return $"{moduleName} definition, {fileName} line {line}, {chosen}";
    }

    /// <summary>
    /// Appends the match suffix to a name when there is one.
    /// </summary>
    public static string WithMatchSuffix(string name, string? matchSuffix)
    {
        return matchSuffix is null ? name : name + matchSuffix;
    }

    /// <summary>
    /// The help text for a row: the full tooltip with line breaks turned into
    /// spaces and runs of spaces folded to one. Null when there is no tooltip.
    /// </summary>
    public static string? RowHelpText(ProjectRowPresentation row)
    {
        return Flatten(row.Tooltip);
    }

    private static string? Flatten(string? text)
    {
        // Null or empty gives null. A tooltip of only whitespace gives an empty string.
        if (string.IsNullOrEmpty(text)) return null;
        var sb = new System.Text.StringBuilder(text.Length);
        bool space = false;
        foreach (char c in text)
        {
            // CR and LF become spaces and then fold with their neighbours, so "a\r\n  b" reads "a
            // b". Tabs are kept as they are.
            char ch = c is '\n' or '\r' ? ' ' : c;
            if (ch == ' ')
            {
                if (space) continue;
                space = true;
            }
            else
            {
                space = false;
            }
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }
}
