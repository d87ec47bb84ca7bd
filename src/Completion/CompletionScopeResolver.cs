using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion;

/// <summary>Finds the scope that holds a caret line: the task or function around it, else its module, else the file.</summary>
internal static class CompletionScopeResolver
{
    /// <summary>The innermost scope at the caret, the scope of its design unit and that unit's name (empty outside one).</summary>
    internal readonly record struct ScopeResolution(HdlScope Scope, HdlScope? DesignUnitScope, string DesignUnitName);

    public static ScopeResolution Resolve(SymbolTableResult scopes, ParseResult parse, int caretLine)
    {
        foreach (ModuleDeclarationSyntax module in parse.Modules)
        {
            if (caretLine < module.Line || (module.EndLine > 0 && caretLine > module.EndLine)) continue;
            if (!scopes.ModuleScopes.TryGetValue(module.Name, out HdlScope? moduleScope)) break;

            HdlScope innermost = moduleScope;
            foreach (TaskOrFunctionSyntax routine in module.TasksAndFunctions)
            {
                if (caretLine >= routine.Line && caretLine <= routine.EndLine
                    && scopes.TaskFunctionScopes.TryGetValue(routine, out HdlScope? routineScope))
                {
                    innermost = routineScope;
                }
            }
            return new ScopeResolution(innermost, moduleScope, module.Name);
        }
        return new ScopeResolution(scopes.FileScope, null, "");
    }
}
