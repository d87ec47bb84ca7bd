using System.Collections.Generic;

using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion {
  // Where the caret sits relative to a module instantiation. A port connection can be a named
  // association, a positional value, or both in one instance, so the kind tells the provider
  // what may legally appear at the caret and which members still need connecting.
  internal enum InstantiationCaretKind {
    // A new entry in the connection list: .port(value) or a bare positional value.
    NamedPortOrPositionalValue,
    // A name in a parameter override list, #(.WIDTH...).
    ParameterName,
    // Inside the parentheses of a .port(...) association, where the caret is the value.
    ConnectionValue,
    // A value in a parameter override list, #(.WIDTH(8)).
    ParameterValue,
  }

  /// <summary>
  /// When Kind is ConnectionValue, MemberName is the port whose value holds the caret. It is
  /// compared to the target's port names ordinally, so case must match.
  /// </summary>
  internal sealed record InstantiationCaretContext(InstantiationCaretKind Kind, string ModuleType,
                                                   string InstanceName, IReadOnlyCollection<string> UsedNames,
                                                   string MemberName, bool DotAlreadyTyped) {
    // Port and parameter names are member positions; values are not.
    public bool IsMemberNamePosition => Kind is InstantiationCaretKind.NamedPortOrPositionalValue
      or InstantiationCaretKind.ParameterName;
  }
}
