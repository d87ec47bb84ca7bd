/*
 * Describes how a diagnostic export write ended; Ok builds the success case and leaves the message
 * and exception null.
 */
using System;

namespace TalnoLor.Diagnostics;

internal sealed class DiagnosticExportWriteResult
{
    public bool Succeeded { get; init; }

    public string DestinationPath { get; init; } = "";

    public string? UserMessage { get; init; }

    public Exception? Exception { get; init; }

    public static DiagnosticExportWriteResult Ok(string path)
        => new() { Succeeded = true, DestinationPath = path };
}
