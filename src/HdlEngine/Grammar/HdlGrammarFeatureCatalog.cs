/*
 * Enums naming a feature's dialect and its support level.
 */
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Grammar.Features;

internal enum HdlFeatureDialect
{
    Verilog,
    SystemVerilog,
}

internal enum HdlFeatureSupport
{
    Supported,
    Partial,
    Unsupported,
    NotApplicable,
}
