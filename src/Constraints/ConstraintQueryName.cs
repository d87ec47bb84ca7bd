using TalnoLor.ConstraintEngine;

namespace TalnoLor.Constraints;

/// <summary>One object name a query passes (for example one word of <c>get_ports {a b}</c>), with its span.</summary>
internal readonly record struct ConstraintQueryName(string Text, ConstraintSpan Span);
