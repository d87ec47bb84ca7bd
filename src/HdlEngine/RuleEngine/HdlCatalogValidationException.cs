using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>Thrown when the loaded rule catalog fails its integrity checks; carries every error found.</summary>
    internal sealed class HdlCatalogValidationException : Exception
    {
        /// <summary>
        /// The message is a summary; each individual error is in Errors.
        /// </summary>
        public HdlCatalogValidationException(string message, IReadOnlyList<string> errors) : base(message)
        {
            // The list is kept as passed, not copied.
            Errors = errors;
        }

        public IReadOnlyList<string> Errors { get; }
    }
}
