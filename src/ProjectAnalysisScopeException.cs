namespace TalnoLor;

using System;

/// <summary>The active design scope of a project check could not be determined; the cause is the inner exception.</summary>
internal sealed class ProjectAnalysisScopeException : Exception
{
    /// <summary>
    /// Both arguments pass straight to Exception; the inner exception holds the actual cause.
    /// </summary>
    public ProjectAnalysisScopeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
