/*
 * Types for code completion: the item kinds, the ranking weights, the verdict on whether a
 * finished request may still be shown, and a port-to-signal fit. ICompletionProvider is the
 * contract a source of items meets. A caller first asks CanHandle and then awaits
 * GetCompletionsAsync with the same context and a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalnoLor.Completion;

internal enum CompletionItemKind
{
    Keyword,
    Module,
    Interface,
    Package,
    Signal,
    Variable,
    Parameter,
    Port,
    Type,
    Macro,
    SystemTask,
    Snippet,
    Function,
    Task,
    EnumMember
}

/// <summary>Whether a finished completion request may still be shown.</summary>
internal enum CompletionPublicationVerdict
{
    Publish,
    RejectCancelled,
    RejectSuperseded,
    RejectDocumentSwitched,
    RejectDocumentChanged,
    RejectProjectChanged,
    RejectDisabled
}

/// <summary>Ranking weights of completion items; higher ranks sort first.</summary>
internal static class CompletionRank
{
    public const int ExactName = 1000;
    public const int InstantiationMember = 900;
    /// <summary>
    /// This is a span rather than a tier: if up to 99 points are added to a scope rank, Enclosing
    /// (600) stays below Local (700).
    /// </summary>
    public const int DeclarationOrderSpan = 99;
    public const int Local = 700;
    public const int Enclosing = 600;
    public const int DesignUnit = 500;
    public const int Imported = 400;
    public const int Project = 300;
    /// <summary>
    /// This has the same value as Project, so neither weight outranks the other by itself.
    /// </summary>
    public const int CompatibleSignal = 300;
    public const int UnknownCompatibility = 150;
    public const int NameAffinityExact = 80;
    public const int NameAffinityRelated = 40;
    public const int Snippet = 50;
    public const int Keyword = 0;
}

/// <summary>Supplies completion items for a completion context.</summary>
internal interface ICompletionProvider
{
    string Id { get; }

    bool CanHandle(CompletionContext context);

    ValueTask<IReadOnlyList<CompletionItem>> GetCompletionsAsync(CompletionContext context, CancellationToken cancellationToken);
}

internal enum PortSignalFit
{
    Match,
    Mismatch,
    Unknown
}
