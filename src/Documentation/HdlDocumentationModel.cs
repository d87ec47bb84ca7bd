/*
 * Holds data for HDL documentation: a model lists units, and each unit lists titled sections of
 * string rows. A separate flags record names the section kinds, and each flag defaults to true.
 */
using System.Collections.Generic;

namespace TalnoLor.Documentation;

internal sealed record HdlDocumentationSections(
    bool Overview = true,
    bool Ports = true,
    bool Parameters = true,
    bool LocalParameters = true,
    bool Signals = true,
    bool Types = true,
    bool Instances = true,
    bool FunctionsAndTasks = true,
    bool Imports = true,
    bool StateMachines = true);

internal sealed record HdlDocSection(
    string Title,
    IReadOnlyList<string> ColumnHeaders,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string? Note = null,
    int Level = 0,
    string? DiagramSvg = null)
{
    /// <summary>
    /// A section with no column headers counts as a heading only, whatever its rows hold.
    /// </summary>
    public bool IsHeadingOnly => ColumnHeaders.Count == 0;
}

internal sealed record HdlDocUnit(
    string KindLabel,
    string Name,
    IReadOnlyList<HdlDocSection> Sections);

internal sealed record HdlDocumentationModel(
    string SourceFileName,
    string LanguageLabel,
    IReadOnlyList<HdlDocUnit> Units);
