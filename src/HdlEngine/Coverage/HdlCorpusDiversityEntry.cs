namespace TalnoLor.HdlEngine.Coverage;

/// <summary>One corpus project, the organisation it comes from, and the diversity categories its integration table covers.</summary>
internal sealed record HdlCorpusDiversityEntry(
    string ProjectName,
    string Organisation,
    HdlCorpusDiversityCategory Categories);
