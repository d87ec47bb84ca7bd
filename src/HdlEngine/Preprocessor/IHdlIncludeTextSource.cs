/*
 * Interface for loading include text by resolved path with cancellation, fingerprinting loaded
 * text, and reading or storing cached candidate lists under a resolution key.
 */
using System.Collections.Generic;
using System.Threading;

namespace TalnoLor.HdlEngine.Preprocessor;

internal interface IHdlIncludeTextSource
{
    HdlSourceLoadOutcome Load(string resolvedPath, CancellationToken cancellationToken);

    string FingerprintOf(string resolvedPath, string text);

    IReadOnlyList<HdlIncludeCandidate> TryGetResolution(string key);

    void StoreResolution(string key, IReadOnlyList<HdlIncludeCandidate> candidates);
}
