// Stand-in for AvalonEdit (no registry here serves AvalonEdit): the code imports these namespaces but calls
// nothing in them, so each holds one internal placeholder that lets the imports resolve.
namespace ICSharpCode.AvalonEdit.Highlighting
{
    internal static class NamespacePlaceholder { }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    internal static class NamespacePlaceholder { }
}

namespace ICSharpCode.AvalonEdit.Search
{
    internal static class NamespacePlaceholder { }
}

namespace ICSharpCode.AvalonEdit.Utils
{
    internal static class NamespacePlaceholder { }
}
