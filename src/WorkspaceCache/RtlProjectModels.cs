namespace TalnoLor.WorkspaceCache
{
    /// <summary>Completeness level of an RTL project analysis result.</summary>
    internal enum RtlProjectIndexMode
    {
        /// <summary>All owned declarations, references, diagnostics, and hierarchy are complete.</summary>
        Full,
        /// <summary>Declaration names and HDL diagnostics only.</summary>
        Declarations,
    }

    /// <summary>How strictly a saved snapshot must match the current content of its tracked files.</summary>
    internal enum WorkspaceCacheFreshness
    {
        /// <summary>Content hash must match.</summary>
        Content,
        /// <summary>Every tracked file's length and last-write time match.</summary>
        StatOnly,
    }
}
