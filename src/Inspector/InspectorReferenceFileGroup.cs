namespace TalnoLor.Inspector;

/// <summary>The references found in one file; the declaring file's group comes first.</summary>
internal sealed record InspectorReferenceFileGroup(
    string FilePath,
    string FileName,
    IReadOnlyList<InspectorReferenceRow> Rows,
    bool IsDeclaringFile)
{
    /// <summary>The fold key of this file's heading in the REFERENCES section.</summary>
    public string Key => InspectorListRowBuilder.ReferenceFileKeyPrefix + FilePath;
}
