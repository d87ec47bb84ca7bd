using TalnoLor.Editor;

namespace TalnoLor;

/// <summary>The analysis of an include fragment as its first includer sees it, with the length of the fragment's text.</summary>
internal sealed record RtlProjectFragmentContext(IncludeFragmentContext Context, int TextLength);
