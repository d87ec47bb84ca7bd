/*
 * Builds a canonical description of an HDL type, along with two ways to compare types.
 * DeclaredBySame compares a string identity that MakeDeclarationIdentity builds from scope, name
 * and source position. StructurallyEquals compares a shape string that BuildStructuralId assembles
 * by walking the element type, the enum base type and the field types. Source position, alias,
 * notes and the declaration identity do not go into that string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Types
{
    internal sealed record HdlCanonicalType
    {
        public required HdlTypeCategory Category { get; init; }
        public HdlFourState StateBehavior { get; init; }
        public HdlSignedness Signedness { get; init; }
        public bool IsPacked { get; init; }

        public IReadOnlyList<string> PackedDimensions { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> UnpackedDimensions { get; init; } = Array.Empty<string>();

        public HdlCanonicalType? ElementType { get; init; }

        public string? IndexOrBoundText { get; init; }

        public HdlTypeWidth Width { get; init; } = HdlTypeWidth.NotApplicable;

        public IReadOnlyList<HdlTypeField> Fields { get; init; } = Array.Empty<HdlTypeField>();
        public bool IsTaggedUnion { get; init; }
        
        public HdlCanonicalType? EnumBaseType { get; init; }
        public IReadOnlyList<HdlEnumMember> EnumMembers { get; init; } = Array.Empty<HdlEnumMember>();

        public string? InterfaceName { get; init; }
        public string? ModportName { get; init; }

        public IReadOnlyList<string> ClassSpecializationArgs { get; init; } = Array.Empty<string>();

        public string? SourceDeclarationName { get; init; }
        public int SourceLine { get; init; }
        public int SourceColumn { get; init; }

        public HdlTypeAlias Alias { get; init; }

        public string? Notes { get; init; }


        /// <summary>Lexically scoped declaration identity in the form
        /// <c>&lt;scopePath&gt;::&lt;decl&gt;@&lt;line&gt;:&lt;col&gt;</c>
        /// (see MakeDeclarationIdentity and DeclaredBySame).</summary>
        public string? DeclarationIdentity { get; init; }
        
        /// <summary>
        /// Two types match only when this identity is set and equal, so two types that both have a
        /// null identity never count as the same declaration.
        /// </summary>
        public bool DeclaredBySame(HdlCanonicalType other)
        {
            return DeclarationIdentity is not null
                && DeclarationIdentity == other.DeclarationIdentity;
        }

        public static string MakeDeclarationIdentity(
            string scopePath, string declarationName,
            int line, int column)
        {
            return $"{(string.IsNullOrEmpty(scopePath)
                         ? ""
                         : scopePath + "::")}{declarationName}@{line}:{column}";
        }

        /// <summary>
        /// This is rebuilt on every read, starting from an empty guard set. SourceDeclarationName
        /// is not part of it, so two declarations with the same shape get the same id.
        /// </summary>
        public string StructuralId => BuildStructuralId(this, new HashSet<HdlCanonicalType>());

        private static string BuildStructuralId(
            HdlCanonicalType t, HashSet<HdlCanonicalType> guard)
        {
            // A type that is already on the current recursion path yields the "#cycle" marker
            // instead of recursing without end.
            if (!guard.Add(t)) return "#cycle";
            StringBuilder b = new StringBuilder();
            b.Append(t.Category).Append('|')
              .Append(t.StateBehavior).Append('|')
              .Append(t.Signedness)
              .Append(t.IsPacked ? "|p" : "|u")
              .Append("|pd:").Append(string.Join(",", t.PackedDimensions))
              .Append("|ud:").Append(string.Join(",", t.UnpackedDimensions))
              .Append('|').Append(t.Width.StructuralToken);
            if (t.IndexOrBoundText is not null)
                b.Append("|ib:").Append(t.IndexOrBoundText);
            if (t.ElementType is not null)
                b.Append("|el(").Append(BuildStructuralId(t.ElementType, guard)).Append(')');
            if (t.EnumBaseType is not null)
                b.Append("|eb(").Append(BuildStructuralId(t.EnumBaseType, guard)).Append(')');
            // Only the names of enum members go into the id, in list order.
            if (t.EnumMembers.Count > 0)
                b.Append("|em:").Append(string.Join(",", t.EnumMembers.Select(m => m.Name)));
            if (t.Fields.Count > 0)
            {
                // The "tf:" and "f:" prefixes keep a tagged union distinct from a struct or union
                // with the same fields.
                b.Append(t.IsTaggedUnion ? "|tf:" : "|f:");
                b.Append(string.Join(";", t.Fields.Select(
                    f => f.Name + ":" + BuildStructuralId(f.Type, guard))));
            }
            if (t.InterfaceName is not null)
                b.Append("|if:").Append(t.InterfaceName);
            if (t.ModportName is not null)
                b.Append("|mp:").Append(t.ModportName);
            if (t.ClassSpecializationArgs.Count > 0)
                b.Append("|cs:").Append(string.Join(",", t.ClassSpecializationArgs));
            // The type leaves the guard once its subtree is done, so the same type can show up
            // again in a sibling branch without being taken for a cycle. Two fields of one struct
            // type are an example.
            guard.Remove(t);
            return b.ToString();
        }

        /// <summary>
        /// Both ids are rebuilt in full on each call, so the cost grows with the size of both type
        /// trees.
        /// </summary>
        public bool StructurallyEquals(HdlCanonicalType other)
        {
            return StructuralId == other.StructuralId;
        }
    }
}
