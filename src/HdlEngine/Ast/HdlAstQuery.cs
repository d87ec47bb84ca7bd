/*
 * Finds nodes of a given type anywhere below an AST node. Descendants walks the tree lazily in
 * preorder, and each Find method filters that walk by node type, so nested matches are returned
 * but the starting node itself never is.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>Walks an AST: all descendants of a node, and the modules, packages, interfaces and instantiations in it.</summary>
internal static class HdlAstQuery
{
    /// <summary>Every node below <paramref name="node"/>, depth first in child order, the node itself excluded.</summary>
    public static IEnumerable<HdlAstNode> Descendants(HdlAstNode node)
    {
        var stack = new Stack<HdlAstNode>();
        // Children are pushed last to first so the first child pops first: for a root with
        // children A (holding B) and C, this yields A, B, C.
        for (int i = node.Children.Count - 1; i >= 0; i--) stack.Push(node.Children[i]);
        while (stack.Count > 0)
        {
            HdlAstNode current = stack.Pop();
            // The walk is lazy: each step runs only as the caller enumerates, against the tree as
            // it is at that moment.
            yield return current;
            for (int i = current.Children.Count - 1; i >= 0; i--) stack.Push(current.Children[i]);
        }
    }

    public static IEnumerable<HdlModuleNode> FindModules(HdlAstResult ast) => FindModules(ast.Root);

    public static IEnumerable<HdlModuleNode> FindModules(HdlAstNode node) => Descendants(node).OfType<HdlModuleNode>();

    public static IEnumerable<HdlPackageDeclarationNode> FindPackages(HdlAstResult ast) => FindPackages(ast.Root);

    public static IEnumerable<HdlPackageDeclarationNode> FindPackages(HdlAstNode node) => Descendants(node).OfType<HdlPackageDeclarationNode>();

    public static IEnumerable<HdlInterfaceDeclarationNode> FindInterfaces(HdlAstResult ast) => FindInterfaces(ast.Root);

    public static IEnumerable<HdlInterfaceDeclarationNode> FindInterfaces(HdlAstNode node) => Descendants(node).OfType<HdlInterfaceDeclarationNode>();

    public static IEnumerable<HdlModuleInstantiationNode> FindInstances(HdlAstResult ast) => FindInstances(ast.Root);

    public static IEnumerable<HdlModuleInstantiationNode> FindInstances(HdlAstNode node) => Descendants(node).OfType<HdlModuleInstantiationNode>();
}
