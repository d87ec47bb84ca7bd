/*
 * Holds the result of specializing a type: the resulting canonical type, plus zero or more errors
 * that carry a diagnostic id, a message and a source position.
 */
using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Types
{
    internal readonly record struct HdlSpecializationError(
        string InternalDiagnosticId,
        string Message,
        int Line,
        int Column
    );

    internal sealed class HdlSpecializationResult
    {
        /// <summary>
        /// Because this is required, every result must carry a type, even one that also has errors.
        /// </summary>
        public required HdlCanonicalType Type { get; init; }

        // Always a list — zero or more parameter-resolution errors.
        public IReadOnlyList<HdlSpecializationError> Errors { get; init; } =
            Array.Empty<HdlSpecializationError>();

        public bool HasErrors => Errors.Count > 0;
    }
}
