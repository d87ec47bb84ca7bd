namespace TalnoLor.Diagnostics;

/// <summary>Whether a finished check of one document revision may replace that document's shown results.</summary>
internal enum RevisionPublicationAction
{
    Accept,
    DiscardSuperseded,
}
