namespace TalnoLor.CodeActions;

/// <summary>What a provider is asked to fix: the diagnostic, the analysis it came from and the document text now.</summary>
internal sealed record CodeActionRequest(HdlSyntaxError Diagnostic, CodeActionContext Context, SourceTextNavigator Source);
