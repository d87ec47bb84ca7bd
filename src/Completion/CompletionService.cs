/*
 * Gathers completion candidates from several sources depending on where the caret sits, then ranks
 * and deduplicates them into one result stamped with the caller's generation and the context's
 * document id and revision. Inside HDL code outside comments, strings and numeric literals, a
 * macro position yields macros only. Otherwise, when tokens are current, instantiation members and
 * symbols are added, and for a non-empty prefix snippets and keywords are added too.
 */
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion;

/// <summary>
/// Answers a completion request: instantiation members at a port or parameter name, visible symbols and project
/// design units, macros after a backtick, snippets and keywords, ranked by score and stamped with the request.
/// </summary>
internal static class CompletionService
{
    private static readonly ICompletionProvider SymbolProvider = new HdlSymbolCompletionProvider();

    public static async Task<CompletionResult> GetCompletionsAsync(CompletionContext context, long generation,
        CancellationToken cancellationToken)
    {
        var items = new List<CompletionItem>();
        // Outside these positions, or when tokens are stale, nothing is gathered, but an empty
        // result is still returned with the request's stamps.
        if (context.IsHdl && !context.IsInComment && !context.IsInString && !context.IsInNumericLiteral)
        {
            if (context.IsMacroPosition)
            {
                AddMacros(context, items);
            }
            else if (context.TokensAreCurrent)
            {
                if (context.IsInstantiationMemberPosition) AddInstantiationMembers(context, items);
                if (SymbolProvider.CanHandle(context))
                    items.AddRange(await SymbolProvider.GetCompletionsAsync(context, cancellationToken).ConfigureAwait(false));
                // Snippets and keywords need at least one typed character and are left out where
                // only a member name or a connection value fits.
                if (context.Prefix.Length > 0 && !context.IsInstantiationMemberPosition && !context.IsConnectionValuePosition)
                {
                    if (context.IncludeSnippets) AddSnippets(context, items);
                    AddKeywords(context, items);
                }
            }
        }
        // Cancellation is checked again after gathering, so a cancelled request throws instead of
        // returning a result.
        cancellationToken.ThrowIfCancellationRequested();

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Sorting by score and then label happens before the duplicate filter, so only the first
        // item of each kind and label in that order survives. A keyword and a symbol with the same
        // label both stay, because their kinds differ.
        List<CompletionItem> ranked = items
            .OrderByDescending(i => i.Score)
            .ThenBy(i => i.Label, StringComparer.OrdinalIgnoreCase)
            .Where(i => seen.Add(i.Kind + "|" + i.Label))
            .ToList();
        return new CompletionResult(ranked, context.ReplacementStartOffset, context.ReplacementLength, generation,
            context.DocumentId, context.DocumentRevision);
    }

    /// <summary>The ports (or parameters) of the instantiated module not yet connected by name.</summary>
    private static void AddInstantiationMembers(CompletionContext context, List<CompletionItem> items)
    {
        InstantiationCaretContext caret = context.Instantiation!;
        InstantiationTarget? target = InstantiationTargetResolver.Resolve(context, caret.ModuleType);
        if (target is null) return;

        bool parameters = caret.Kind == InstantiationCaretKind.ParameterName;
        foreach (HdlSymbol member in parameters ? target.Parameters : target.Ports)
        {
            // Members already connected by name are skipped. A case-sensitive exact match to the
            // prefix ranks above other matches.
            if (caret.UsedNames.Contains(member.Name) || !CompletionPrefix.Matches(member.Name, context.Prefix)) continue;
            items.Add(new CompletionItem(
                member.Name,
                caret.DotAlreadyTyped ? member.Name : "." + member.Name,
                parameters ? CompletionItemKind.Parameter : CompletionItemKind.Port,
                (parameters ? "parameter of " : "port of ") + target.ModuleName,
                SymbolDetailText.For(member),
                CompletionRank.InstantiationMember + (CompletionPrefix.IsExact(member.Name, context.Prefix) ? CompletionRank.ExactName : 0),
                "hdl.instantiation",
                null));
        }
    }

    /// <summary>The macros defined at the caret; the prefix holds the backtick.</summary>
    private static void AddMacros(CompletionContext context, List<CompletionItem> items)
    {
        // Leading backticks are stripped so the macro name is matched without them, while the
        // label and the inserted text put one back.
        string typed = context.Prefix.TrimStart('`');
        foreach (var macro in context.Macros)
        {
            if (!CompletionPrefix.Matches(macro.Name, typed)) continue;
            items.Add(new CompletionItem("`" + macro.Name, "`" + macro.Name, CompletionItemKind.Macro, "macro", null,
                CompletionRank.Local + (CompletionPrefix.IsExact(macro.Name, typed) ? CompletionRank.ExactName : 0),
                "hdl.macros", null));
        }
    }

    private static void AddSnippets(CompletionContext context, List<CompletionItem> items)
    {
        IReadOnlySet<string> keywords = VerilogKeywords.For(context.IsSystemVerilog);
        foreach (string trigger in HdlSnippetCatalog.Triggers)
        {
            // Only triggers that are also keywords of the active language get a snippet.
            if (!keywords.Contains(trigger) || !CompletionPrefix.Matches(trigger, context.Prefix)) continue;
            items.Add(new CompletionItem(trigger, trigger, CompletionItemKind.Snippet,
                HdlSnippetCatalog.DescriptionFor(trigger), "snippet", CompletionRank.Snippet, "hdl.snippets",
                HdlSnippetCatalog.TemplateFor(trigger)));
        }
    }

    private static void AddKeywords(CompletionContext context, List<CompletionItem> items)
    {
        foreach (string keyword in VerilogKeywords.For(context.IsSystemVerilog))
        {
            // A keyword already typed exactly, case included, is not offered.
            if (!CompletionPrefix.Matches(keyword, context.Prefix) || CompletionPrefix.IsExact(keyword, context.Prefix)) continue;
            items.Add(new CompletionItem(keyword, keyword, CompletionItemKind.Keyword, "keyword", null,
                CompletionRank.Keyword, "hdl.keywords", null));
        }
    }
}
