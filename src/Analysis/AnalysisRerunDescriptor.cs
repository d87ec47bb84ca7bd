namespace TalnoLor.Analysis;

/// <summary>What the last manual check ran on, so Re-run can run it again.</summary>
internal sealed record AnalysisRerunDescriptor(AnalysisScope Scope, Guid TargetId, string? TargetPath, string TargetDisplayName);
