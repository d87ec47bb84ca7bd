namespace TalnoLor.CodeActions
{
    using TalnoLor.HdlEngine.Analysis;
    using TalnoLor.HdlEngine.Parser;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Adds an empty <c>default:</c> arm to a <c>case</c>/<c>casez</c>/<c>casex</c> flagged by HDLR0005 when the default branch is missing.
    /// <para>
    /// An empty default arm is a recorded decision: it states that the author has chosen to do nothing for the
    /// uncovered values. The provider does not guess what the default should do; the empty body is left for the
    /// author to complete.
    /// </para>
    /// <para>
    /// The statement is resolved from the parse tree module by module, depth-first, and matched against the
    /// diagnostic's position. The edit is refused when the statement has no reliable <c>endcase</c>, already has a
    /// default arm, or cannot be mapped back onto the document text.
    /// </para>
    /// </summary>
    internal sealed class AddCaseDefaultProvider : ICodeActionProvider
    {
        /// <inheritdoc />
        public bool Handles(string internalDiagnosticId)
        {
            // Only the missing-default diagnostic is handled; every other ID is left to other
            // providers.
            return internalDiagnosticId == "HDLR0005";
        }

        /// <inheritdoc />
        public CodeActionResult Provide(CodeActionRequest request)
        {
            var source = request.Source;
            var context = request.Context;
            var diagnostic = request.Diagnostic;

            // The first case statement matching the diagnostic wins. The refusal starts as
            // TargetNotFound, so an empty walk still reports a reason.
            CaseStatementSyntax? target = null;
            CodeActionRefusal lastRefusal = CodeActionRefusal.TargetNotFound;

            foreach (ModuleDeclarationSyntax module in CodeActionTargetResolver.Modules(context))
            {
                foreach (ProceduralBlockSyntax block in module.ProceduralBlocks)
                {
                    // A procedural block without a body has no statements to search.
                    if (block.Body == null)
                    {
                        continue;
                    }
                    HdlIncompleteCaseAnalyzer.WalkForCaseStatements(
                        HdlRtlAnalyzer.GetDirectStatements(block.Body),
                        delegate(CaseStatementSyntax caseStmt, IReadOnlyList<StatementSyntax> _, int _)
                        {
                            // The walk cannot be stopped from inside the callback, so once a
                            // target is found every later case statement is ignored.
                            if (target != null)
                            {
                                return;
                            }
                            if (CodeActionTargetResolver.MatchesDiagnostic(context, caseStmt.Line, caseStmt.Column, diagnostic, out CodeActionRefusal classification))
                            {
                                target = caseStmt;
                            }
                            else if (classification != CodeActionRefusal.None)
                            {
                                // A near miss that was classified is remembered. If nothing
                                // matches, the refusal comes from the last such statement, not the
                                // generic TargetNotFound.
                                lastRefusal = classification;
                            }
                        });
                }
            }

            if (target == null)
            {
                // No match anywhere: report the most recent classified near miss, or
                // TargetNotFound when there was none.
                return CodeActionResult.None(lastRefusal);
            }
            if (!target.HasReliableEnd)
            {
                // Without the `endcase` token there is no safe place to anchor the insertion.
                return CodeActionResult.None(CodeActionRefusal.ParserRecovery);
            }
            if (target.CaseItems.Any(delegate(CaseItemSyntax item) { return item.IsDefault; }))
            {
                // A second default arm would change nothing, so the edit is refused instead of
                // duplicating it.
                return CodeActionResult.None(CodeActionRefusal.DefaultAlreadyPresent);
            }

            // The whole statement, from its first line to its endcase line, must map onto the
            // document. A range that only partly maps is refused.
            CodeActionRefusal rangeRefusal = CodeActionSourceMapper.ValidateRange(context.SourceMap, target.Line, target.EndLine);
            if (rangeRefusal != CodeActionRefusal.None)
            {
                return CodeActionResult.None(rangeRefusal);
            }

            MappedPosition endcaseAt = CodeActionTargetResolver.MapToDocument(context, target.EndLine, target.EndColumn);
            if (!endcaseAt.IsUsable)
            {
                return CodeActionResult.None(endcaseAt.Refusal);
            }
            // A negative offset means the mapped line and column fall outside the text.
            int endcaseOffset = source.OffsetOf(endcaseAt.Line, endcaseAt.Column);
            if (endcaseOffset < 0 || !source.TextAtEquals(endcaseOffset, "endcase"))
            {
                // The mapped position must land on the `endcase` keyword; refuse the edit rather than guess an
                // adjacent offset.
                return CodeActionResult.None(CodeActionRefusal.ExpectedTextMismatch);
            }

            // The inserted line break follows the document's own line ending, so the file does not
            // end up with mixed endings.
            string newline = source.DominantNewline();
            string armIndent = ArmIndentFor(context, source, target, endcaseAt.Line);
            string endcaseIndent = source.IndentOf(endcaseAt.Line);

            // The edit covers exactly the seven characters of endcase and records "endcase" as the
            // text it expects to replace.
            var replacement = new SourceEdit(
                context.FilePath,
                endcaseOffset,
                "endcase".Length,
                "endcase",
                "default: ;" + newline + endcaseIndent + "endcase");
            // The target is stamped with document, revision and a semantic ID built from the
            // statement's kind and start position. A diagnostic without an internal ID is recorded
            // with an empty one.
            var actionTarget = new CodeActionTarget(
                context.DocumentId,
                context.FilePath,
                context.DocumentRevision,
                diagnostic.InternalId ?? "",
                diagnostic.Line,
                diagnostic.Column,
                CodeActionTargetResolver.SemanticId("case", target.KindText, target.Line, target.Column));

            // The new arm is written where `endcase` stood, so it already carries the endcase line's indentation;
            // only the extra depth of the existing arms is added in front of it, and `endcase` moves to its own
            // line with its original indentation.
            string extraIndent = armIndent.Length > endcaseIndent.Length ? armIndent.Substring(endcaseIndent.Length) : "";
            // Example: endcase indented by 2 spaces and arms by 4 gives extraIndent of 2 spaces,
            // so "    default: ;" is followed by "  endcase". Arms that are no deeper than endcase
            // give an empty extraIndent.
            var paired = replacement with { ReplacementText = extraIndent + "default: ;" + newline + endcaseIndent + "endcase" };
            var action = new CodeAction(
                CodeActionService.BuildActionId(CodeActionKind.AddCaseDefault, actionTarget),
                CodeActionKind.AddCaseDefault,
                "Add default branch to this " + target.KindText + " statement",
                "Adds an empty default arm. RTLStation does not invent what the branch should do.",
                actionTarget,
                new[] { paired });
            return CodeActionResult.Single(action);
        }

        private static string ArmIndentFor(CodeActionContext context, SourceTextNavigator source, CaseStatementSyntax statement, int endcaseLine)
        {
            // Match the existing arms, so the empty `default: ;` lines up with every arm before it. Fall back to
            // one level deeper than the `endcase` line only when there is no arm to match against.
            CaseItemSyntax? lastArm = statement.CaseItems.LastOrDefault<CaseItemSyntax>();
            // A case statement with no arms falls through to the fallback.
            if (lastArm != null)
            {
                MappedPosition mapped = CodeActionTargetResolver.MapToDocument(context, lastArm.Line, lastArm.Column);
                // If the last arm's position cannot be mapped, its indentation is unknown and the
                // fallback is used.
                if (mapped.IsUsable)
                {
                    string fromArm = source.IndentOf(mapped.Line);
                    // An arm at column 0 yields an empty indent; the fallback then places the
                    // default one level deeper than endcase.
                    if (fromArm.Length > 0)
                    {
                        return fromArm;
                    }
                }
            }
            string baseIndent = source.IndentOf(endcaseLine);
            // A tab anywhere in the endcase indent selects a tab, otherwise four spaces. Example:
            // "\t" becomes "\t\t", and "  " becomes "      ".
            return baseIndent + (baseIndent.Contains('\t') ? "\t" : "    ");
        }
    }
}
