/*
 * Gives the partial builder class a fixed cap on generate iterations.
 */
using TalnoLor.Services;

namespace TalnoLor
{
    internal static partial class RtlProjectModuleIndexBuilder
    {
        /// <summary>
        /// Being private, only members of this partial class can read it.
        /// </summary>
        private const int MaxGenerateIterations = 4096;
    }
}
