namespace TalnoLor.CodeActions;

/// <summary>
/// A proposed text transformation for one diagnostic, as pure data.
/// Constructing one reads nothing and writes nothing.
/// </summary>
/// <param name="ActionId">Stable id within the generating call, used to route Apply.</param>
/// <param name="Kind">Process class; the UI confirms differently per kind.</param>
/// <param name="Title">Short 1-line title.</param>
/// <param name="Explanation">Short 1-sentence explanation.</param>
/// <param name="Target">The exact location this action is about, tied to a revision.</param>
/// <param name="Edits">The source transformation.</param>
internal sealed record CodeAction(
    string ActionId,
    CodeActionKind Kind,
    string Title,
    string Explanation,
    CodeActionTarget Target,
    IReadOnlyList<SourceEdit> Edits);

/// <summary>
/// The answer to "is there a fix for this diagnostic?" — possibly none, possibly more
/// than one.
///
/// An empty <see cref="Actions"/> list with <c>Refusal == CodeActionRefusal.None</c>
/// means there is no quickfix for that code. The same empty list with a non-None
/// refusal means the action could not be produced at all.
/// </summary>
/// <param name="Actions">Possibly empty list of actions.</param>
/// <param name="Refusal">Why <paramref name="Actions"/> is empty; None when there are actions.</param>
internal sealed record CodeActionResult(
    IReadOnlyList<CodeAction> Actions,
    CodeActionRefusal Refusal)
{
    /// <summary>True when at least one concrete transformation is on offer.</summary>
    public bool HasActions => Actions.Count > 0;

    /// <summary>
    /// Builds an empty result carrying why no action was produced.
    /// </summary>
    /// <param name="refusal">The reason no action could be produced.</param>
    /// <returns>A result with no actions.</returns>
    public static CodeActionResult None(CodeActionRefusal refusal) =>
        new(System.Array.Empty<CodeAction>(), refusal);

    /// <summary>Builds a result with a single matching action and no refusal.</summary>
    /// <param name="action">The lone action.</param>
    /// <returns>A result containing exactly that action.</returns>
    public static CodeActionResult Single(CodeAction action) =>
        new([action], CodeActionRefusal.None);
}

/// <summary>
/// What an action would insert, without inserting anything.
/// </summary>
/// <param name="Title">Carried from the action so the UI need not re-read it.</param>
/// <param name="FilePath">Where the change lands.</param>
/// <param name="Explanation">Carried from the action.</param>
/// <param name="Regions">The before/after blocks.</param>
internal sealed record CodeActionPreview(
    string Title,
    string FilePath,
    string Explanation,
    IReadOnlyList<CodeActionPreviewRegion> Regions)
{
    /// <summary>True when there are no regions to show.</summary>
    public bool IsEmpty => Regions.Count == 0;

    /// <summary>The whole document text after every edit applies.</summary>
    public required string ResultingText { get; init; }
}

/// <summary>
/// One contiguous before/after block, widened to whole lines.
/// </summary>
/// <param name="FirstLine">First line included (context included).</param>
/// <param name="BeforeText">The lines as they stand.</param>
/// <param name="AfterText">The corresponding lines after the edits apply.</param>
internal sealed record CodeActionPreviewRegion(int FirstLine, string BeforeText, string AfterText);
