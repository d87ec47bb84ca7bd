namespace TalnoLor;

/// <summary>Whether a project file is compiled on its own or only included by other files.</summary>
internal enum RtlCompilationRole
{
    Standalone,
    /// <summary>
    /// Standalone is the zero value, so an unset role means the file is compiled on its own.
    /// </summary>
    IncludeFragment
}
