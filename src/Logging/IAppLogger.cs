/*
 * Logs a category and message at four severities, with an optional exception on all but
 * Information, and exposes the log directory and the current log file path.
 */
using System;

namespace TalnoLor.Logging;

internal interface IAppLogger
{
    void Information(string category, string message);

    void Warning(string category, string message, Exception exception = null);

    void Error(string category, string message, Exception exception = null);

    void Critical(string category, string message, Exception exception = null);

    string LogDirectory { get; }

    string CurrentLogPath { get; }
}
