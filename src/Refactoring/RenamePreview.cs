using System;

namespace TalnoLor.Refactoring {
  /// <summary>A row of the preview tree; a file group row is a heading.</summary>
  internal abstract record RenamePreviewRow(string AccessibleName = "") {
    public bool IsHeading => this is RenamePreviewGroupRow;
  }

  /// <summary>
  /// A file group heading: the file, its occurrence count, and whether it declares the target.
  /// </summary>
  internal sealed record RenamePreviewGroupRow(string FilePath, string FileName, int Count, bool IsDeclaringFile)
    : RenamePreviewRow(FileName) {
    /// <summary>
    /// Formatted invariantly, e.g. "top.v (3)" for a file with three occurrences.
    /// </summary>
    public string Header { get {
      return FormattableString.Invariant(
        $"{FileName} ({Count})"); } }
  }
}
