using TalnoLor.ConstraintEngine;

namespace TalnoLor.Constraints;

/// <summary>A project constraint file read for a check: its normalized path, text, dialect and content fingerprint.</summary>
internal sealed record LoadedConstraintFile(
    string NormalizedPath,
    string Text,
    ConstraintDialect Dialect,
    string Fingerprint);
