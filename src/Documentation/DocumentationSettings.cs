using TalnoLor.Documentation;

namespace TalnoLor;

/// <summary>The documentation generator's settings: output folder, format and which sections to include.</summary>
internal sealed class DocumentationSettings
{
    /// <summary>Where generated files go; empty means next to the source file.</summary>
    public string OutputFolder { get; set; } = "";

    /// <summary>"Markdown" or "Html".</summary>
    public string Format { get; set; } = "Markdown";

    public bool IncludeOverview { get; set; } = true;
    public bool IncludePorts { get; set; } = true;
    public bool IncludeParameters { get; set; } = true;
    public bool IncludeLocalParameters { get; set; } = true;
    public bool IncludeSignals { get; set; } = true;
    public bool IncludeTypes { get; set; } = true;
    public bool IncludeInstances { get; set; } = true;
    public bool IncludeFunctionsAndTasks { get; set; } = true;
    public bool IncludeImports { get; set; } = true;
    public bool IncludeStateMachines { get; set; } = true;

    /// <summary>The section selection the extractor takes.</summary>
    public HdlDocumentationSections ToSections() => new(
        IncludeOverview, IncludePorts, IncludeParameters, IncludeLocalParameters, IncludeSignals,
        IncludeTypes, IncludeInstances, IncludeFunctionsAndTasks, IncludeImports, IncludeStateMachines);
}
