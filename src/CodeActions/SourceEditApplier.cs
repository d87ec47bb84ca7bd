using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor.CodeActions
{
    /// <summary>
    /// Validates a batch of <see cref="SourceEdit"/>s against the document it targets and applies
    /// them atomically — all of them or none of them.
    ///
    /// The whole point of this type is that validation and application are separate, and validation
    /// is complete *before* anything is written. An editing operation resolves its positions once,
    /// when it plans; if the user types in the editor before the operation is confirmed, those
    /// positions are stale. Validating again at apply time is what stops a stale plan from
    /// overwriting text it no longer points at.
    /// </summary>
    internal static class SourceEditApplier
    {
        /// <summary>
        /// Checks that every edit still points at what it was planned against, and that no two
        /// edits of the set overlap. Returns the first failure found, or Ok.
        /// </summary>
        public static SourceEditOutcome Validate(string text, IReadOnlyList<SourceEdit> edits)
        {
            // A null or empty batch is a failure, not a no-op success. So Apply returns null for
            // it and ApplyTo reports NoEdits.
            if (edits == null || edits.Count == 0) return new SourceEditOutcome(SourceEditFailure.NoEdits);

            foreach (var edit in edits)
            {
                // Negative values are rejected first, and the end is checked against the text
                // length, so the Substring below stays inside the text.
                if (edit.Offset < 0 || edit.Length < 0 || edit.EndOffset > text.Length)
                {
                    return new SourceEditOutcome(SourceEditFailure.OutOfRange);
                }

                var actual = text.Substring(edit.Offset, edit.Length);
                if (!string.Equals(actual, edit.ExpectedOriginalText, StringComparison.Ordinal))
                {
                    return new SourceEditOutcome(SourceEditFailure.ExpectedTextMismatch);
                }
            }

            // Collision detection works on sorted intervals rather than over every pair: after
            // sorting by offset, adjacent intervals are the only candidates for overlap.
            var ordered = edits.OrderBy(e => e.Offset).ToList();
            // Touching edits pass. For example, [2,5) then [5,7) is fine, but an edit at 4 after
            // [2,5) fails. Two zero-length inserts at the same offset also pass.
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ordered[i].Offset < ordered[i - 1].EndOffset)
                {
                    return new SourceEditOutcome(SourceEditFailure.OverlappingEdits);
                }
            }

            return SourceEditOutcome.Ok;
        }

        /// <summary>
        /// Applies the edits to a plain string, returning the result or null if validation fails.
        /// The editor path goes through <see cref="ApplyTo"/> so the change is one undo step.
        /// </summary>
        public static string? Apply(string text, IReadOnlyList<SourceEdit> edits)
        {
            // Every failure reason collapses to null here. Callers that need the reason call
            // Validate themselves.
            if (!Validate(text, edits).Succeeded) return null;

            var builder = new StringBuilder(text);
            // Applied back-to-front: an edit earlier in the text never shifts the offsets of the
            // ones after it. Safe only because the set is known non-overlapping.
            foreach (var edit in edits.OrderByDescending(e => e.Offset).ThenByDescending(e => e.Length))
            {
                // Remove then Insert at the same offset is the replace. Going back-to-front, the
                // text before this offset is still as validated.
                builder.Remove(edit.Offset, edit.Length);
                builder.Insert(edit.Offset, edit.ReplacementText);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Applies the edits to an editor document as a single undoable update group, so the whole
        /// operation is one Ctrl+Z. Validation happens first and is the reason this never partially
        /// writes: if it fails, the document is untouched.
        /// </summary>
        public static SourceEditOutcome ApplyTo(TextDocument document, IReadOnlyList<SourceEdit> edits)
        {
            // Validation runs against the document text as it is at this moment, not as it was
            // when the edits were planned.
            var check = Validate(document.Text, edits);
            if (!check.Succeeded) return check;

            using (document.RunUpdate())
            {
                // The order matches Apply. Among edits at the same offset, the longest goes first,
                // so an insert at 5 beside a replace of [5,7) ends up before the replacement. Two
                // inserts at 3 keep list order and are applied in turn, so the later one's text
                // ends up first.
                foreach (var edit in edits.OrderByDescending(e => e.Offset).ThenByDescending(e => e.Length))
                {
                    document.Replace(edit.Offset, edit.Length, edit.ReplacementText);
                }
            }
            return SourceEditOutcome.Ok;
        }
    }
}
