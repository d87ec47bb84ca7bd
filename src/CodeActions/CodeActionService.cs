namespace TalnoLor.CodeActions;

/// <summary>Routes a diagnostic to the quick-fix provider that handles its id and names the actions it returns.</summary>
internal static class CodeActionService
{
    private static readonly IReadOnlyList<ICodeActionProvider> Providers =
    [
        new DeclareMissingSignalProvider(),
        new RemoveUnusedDeclarationProvider(),
        new AddCaseDefaultProvider(),
    ];

    /// <summary>True when some provider handles diagnostics with this internal id.</summary>
    public static bool HasProvider(string? internalDiagnosticId) =>
        internalDiagnosticId is { Length: > 0 } id && Providers.Any(p => p.Handles(id));

    /// <summary>
    /// The quick fixes for <paramref name="diagnostic"/> against <paramref name="documentText"/>, which must be the
    /// revision <paramref name="context"/> was analysed from.
    /// </summary>
    public static CodeActionResult GetActions(CodeActionContext context, HdlSyntaxError diagnostic, string documentText)
    {
        ICodeActionProvider? provider = Providers.FirstOrDefault(p => p.Handles(diagnostic.InternalId ?? ""));
        if (provider is null) return CodeActionResult.None(CodeActionRefusal.NoProvider);
        return provider.Provide(new CodeActionRequest(diagnostic, context, new SourceTextNavigator(documentText)));
    }

    /// <summary>The id of an action within one request: its kind and its target.</summary>
    public static string BuildActionId(CodeActionKind kind, CodeActionTarget target) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{kind}|{target.DiagnosticInternalId}|{target.DiagnosticLine}:{target.DiagnosticColumn}|{target.SemanticTargetId}");
}
