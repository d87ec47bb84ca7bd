using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion {
  // Offers the names the file makes visible, closest scope first. It resolves the caret against
  // the Scopes index, so a caret inside a module offers that module's names and a caret in a
  // nested scope offers its own locals on top of the enclosing ones.
  internal sealed class HdlSymbolCompletionProvider : ICompletionProvider {
    public string Id => "hdl.symbols";

    /// <summary>
    /// With no prefix, names are offered only as a connection value, where any signal could fit.
    /// Elsewhere at least one character must be typed. Member-name positions are never handled
    /// here.
    /// </summary>
    public bool CanHandle(CompletionContext context) =>
      context.AllowsOrdinaryCodeCompletion
      && !context.IsInstantiationMemberPosition
      && (context.Prefix.Length > 0 || context.IsConnectionValuePosition);

    public ValueTask<IReadOnlyList<CompletionItem>> GetCompletionsAsync(
        CompletionContext context, CancellationToken cancellationToken) {
      cancellationToken.ThrowIfCancellationRequested();
      // Checked again so a direct call outside CanHandle still returns nothing.
      if(!CanHandle(context)) return new ValueTask<IReadOnlyList<CompletionItem>>(System.Array.Empty<CompletionItem>());

      var items = new List<CompletionItem>();
      // Ordinal, so clk and CLK are separate names. A name already offered is skipped wherever it
      // appears again.
      var offered = new HashSet<string>(System.StringComparer.Ordinal);

      AddFileSymbols(context, items, offered, cancellationToken);
      // Design-unit names are not offered as a port's connection value.
      if(!context.IsConnectionValuePosition) AddProjectDesignUnits(context, items, offered, cancellationToken);

      return new ValueTask<IReadOnlyList<CompletionItem>>(items);
    }

    private static void AddFileSymbols(CompletionContext context, List<CompletionItem> items,
                                       HashSet<string> offered, CancellationToken cancellationToken) {
      var analysis = context.Analysis;
      if(analysis is null) return;

      CompletionScopeResolver.ScopeResolution resolution = CompletionScopeResolver.Resolve(
        analysis.Scopes, analysis.Parse, context.CaretLine);
      IReadOnlyList<VisibleSymbolCollector.VisibleSymbol> visibleSymbols = VisibleSymbolCollector.Collect(
        resolution.Scope, resolution.DesignUnitScope, cancellationToken);

      // Inside a connection list the caret's value belongs to a named port, so that port is the
      // strongest signal of what belongs here.
      HdlSymbol expectedPort = ResolveExpectedPort(context);

      foreach(VisibleSymbolCollector.VisibleSymbol entry in visibleSymbols) {
        cancellationToken.ThrowIfCancellationRequested();
        HdlSymbol symbol = entry.Symbol;
        if(!Matches(symbol.Name, context.Prefix)) continue;
        if(!offered.Add(symbol.Name)) continue; // first wins, so the closest declaration shadows the rest

        // The band orders the origins, and an exact name match adds ExactName on top.
        int score = Score(symbol.Name, context.Prefix, BandFor(entry.Origin, context));
        if(expectedPort is not null) {
          score += ConnectionBonus(expectedPort, symbol, resolution.Scope, analysis, context);
        }
        items.Add(new CompletionItem(
          symbol.Name, symbol.Name, MapKind(symbol.Kind),
          DescribeOrigin(entry, resolution.DesignUnitName),
          SymbolDetailText.For(symbol), score, "hdl.symbols", null));
      }
    }

    /// <summary>
    /// Null unless the caret is a connection value of a resolvable module that has a port named
    /// exactly MemberName.
    /// </summary>
    private static HdlSymbol ResolveExpectedPort(CompletionContext context) {
      InstantiationCaretContext caret = context.Instantiation;
      if(caret is null || caret.Kind != InstantiationCaretKind.ConnectionValue) return null;

      InstantiationTarget target = InstantiationTargetResolver.Resolve(context, caret.ModuleType);
      if(target is null) return null;

      foreach(HdlSymbol port in target.Ports) {
        if(string.Equals(port.Name, caret.MemberName, StringComparison.Ordinal)) return port;
      }
      return null;
    }

    private static int ConnectionBonus(HdlSymbol port, HdlSymbol candidate, HdlScope candidateScope,
                                       CodeActions.CodeActionContext analysis, CompletionContext context) {
      PortSignalFit fit = PortSignalCompatibility.Classify(
        port, candidate, candidateScope, analysis.Scopes.InterfaceNames,
        !context.AnalysisIsStale);
      // Any other fit earns no bonus, but the symbol is still offered.
      int bonus = fit switch {
        PortSignalFit.Match => CompletionRank.CompatibleSignal,
        PortSignalFit.Unknown => CompletionRank.UnknownCompatibility,
        _ => 0,
      };
      return bonus + NameAffinity(port.Name, candidate.Name);
    }

    // Connecting a port named fifo tends to benefit from a signal named fifo_data above a generic
    // clk, because designs name related wiring consistently.
    private static int NameAffinity(string portName, string candidateName) {
      // An empty port name is contained in every name, so without this check every candidate would
      // get the related bonus.
      if(portName.Length == 0) return 0;
      if(string.Equals(portName, candidateName, StringComparison.Ordinal)) return CompletionRank.NameAffinityExact;
      // Case-sensitive: for port fifo, the name fifo earns the exact bonus, fifo_data the related
      // one and FIFO_data nothing.
      if(candidateName.Contains(portName, StringComparison.Ordinal)) return CompletionRank.NameAffinityRelated;
      return 0;
    }

    // The closest scope wins. Locals beat enclosing names, which beat design-unit members, which
    // beat imports, and every file symbol beats the project preview. When the analysis is stale
    // only imports are told apart, because those positions no longer address this document.
    private static int BandFor(VisibleSymbolCollector.SymbolOrigin origin, CompletionContext context) {
      // When stale, local, enclosing and design-unit names all share the DesignUnit band.
      if(context.AnalysisIsStale) return origin == VisibleSymbolCollector.SymbolOrigin.Imported ? CompletionRank.Imported : CompletionRank.DesignUnit;
      return origin switch {
        VisibleSymbolCollector.SymbolOrigin.Local => CompletionRank.Local,
        VisibleSymbolCollector.SymbolOrigin.Enclosing => CompletionRank.Enclosing,
        VisibleSymbolCollector.SymbolOrigin.DesignUnit => CompletionRank.DesignUnit,
        _ => CompletionRank.Imported,
      };
    }

    // A design-unit name may live in another file, and offering it is how an editor reaches across
    // the project. File symbols are added first, so a name the file declares still wins.
    private static void AddProjectDesignUnits(CompletionContext context, List<CompletionItem> items,
                                              HashSet<string> offered, CancellationToken cancellationToken) {
      RtlProjectModuleIndex index = context.Project?.ModuleIndex;
      if(index is null) return;

      foreach((string name, List<RtlProjectModuleDefinition> definitions) in index.DefinitionsByName) {
        cancellationToken.ThrowIfCancellationRequested();
        if(!Matches(name, context.Prefix) || !offered.Add(name)) continue;
        // Only the first definition's file is named. With no definitions the description is just
        // module.
        string file = definitions.Count > 0 ? System.IO.Path.GetFileName(definitions[0].FilePath) : null;
        items.Add(Project(name, CompletionItemKind.Module, "module", file, context));
      }

      // Interfaces and packages are offered only for SystemVerilog.
      if(!context.IsSystemVerilog) return;

      foreach(string name in index.InterfaceNames) {
        cancellationToken.ThrowIfCancellationRequested();
        if(Matches(name, context.Prefix) && offered.Add(name)) {
          items.Add(Project(name, CompletionItemKind.Interface, "interface", null, context));
        }
      }
      foreach((string name, RtlProjectPackageDefinition definition) in index.PackagesByName) {
        cancellationToken.ThrowIfCancellationRequested();
        if(Matches(name, context.Prefix) && offered.Add(name)) {
          items.Add(Project(name, CompletionItemKind.Package, "package", System.IO.Path.GetFileName(definition.FilePath), context));
        }
      }
    }

    /// <summary>
    /// The description joins kind and file, as in module in top.v. Without a file it is the kind
    /// alone.
    /// </summary>
    private static CompletionItem Project(string name, CompletionItemKind kind, string detail,
                                          string file, CompletionContext context) =>
      new CompletionItem(name, name, kind,
        string.IsNullOrEmpty(file) ? detail : detail + " in " + file, detail,
        Score(name, context.Prefix, CompletionRank.Project), "hdl.symbols", null);

    private static bool Matches(string name, string prefix) => CompletionPrefix.Matches(name, prefix);

    private static int Score(string name, string prefix, int band) =>
      band + (CompletionPrefix.IsExact(name, prefix) ? CompletionRank.ExactName : 0);

    /// <summary>
    /// Enclosing names fall to the default and are described like design-unit members.
    /// </summary>
    private static string DescribeOrigin(VisibleSymbolCollector.VisibleSymbol entry, string designUnitName) =>
      entry.Origin switch {
        VisibleSymbolCollector.SymbolOrigin.Imported =>
          entry.PackageName.Length > 0 ? "from " + entry.PackageName : "imported",
        VisibleSymbolCollector.SymbolOrigin.Local => "in this scope",
        VisibleSymbolCollector.SymbolOrigin.DesignUnit =>
          designUnitName.Length > 0 ? "in " + designUnitName : "in this file",
        _ => designUnitName.Length > 0 ? "in " + designUnitName : "in this file",
      };

    /// <summary>
    /// Any kind not listed shows as Variable.
    /// </summary>
    internal static CompletionItemKind MapKind(HdlSymbolKind kind) => kind switch {
      HdlSymbolKind.Port => CompletionItemKind.Port,
      HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam or HdlSymbolKind.ClassParameter => CompletionItemKind.Parameter,
      HdlSymbolKind.Net => CompletionItemKind.Signal,
      HdlSymbolKind.Variable or HdlSymbolKind.Integer or HdlSymbolKind.Genvar or HdlSymbolKind.ClassProperty => CompletionItemKind.Variable,
      HdlSymbolKind.Function or HdlSymbolKind.ClassMethod => CompletionItemKind.Function,
      HdlSymbolKind.Task => CompletionItemKind.Task,
      HdlSymbolKind.Typedef or HdlSymbolKind.Enum or HdlSymbolKind.Struct or HdlSymbolKind.Class => CompletionItemKind.Type,
      HdlSymbolKind.EnumLiteral => CompletionItemKind.EnumMember,
      HdlSymbolKind.Module => CompletionItemKind.Module,
      HdlSymbolKind.Package => CompletionItemKind.Package,
      _ => CompletionItemKind.Variable,
    };
  }
}
