using System;

namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>Thrown when the rule registry is used after its initialization failed.</summary>
    internal sealed class HdlRegistryInitializationException : Exception
    {
        /// <summary>
        /// Every call after a failed initialization throws this, with the first failure as the
        /// inner exception.
        /// </summary>
        public HdlRegistryInitializationException(string message, Exception inner) : base(message, inner) { }
    }
}
