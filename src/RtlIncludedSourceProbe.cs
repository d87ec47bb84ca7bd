/*
 * Finds files that project sources pull in through `include but that declare no design unit. Each
 * distinct analyzable project file is scanned for `include lines, each line is resolved through
 * the preprocessor, and readable targets with no design-unit keyword are collected. Per-file facts
 * are cached in Facts by length and last-write time. Whole answers are cached in Results under a
 * fingerprint of the project directory, include directories and every source's size and timestamp.
 * Both caches are static and concurrent, so they are shared by every caller.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.Project;

namespace TalnoLor;

/// <summary>
/// 工程内被 <c>`include</c> 的"无设计单元源"——packages/headers 定义了宏或
/// typedef 但自身不声明设计单元（LEGv8 的 packages.svh 即典型）。
///
/// 收入闭包（SourceClosure.ClosureFiles）是为了让 TopResolver 能命中 LSP
/// 发布的 define，但把这种源还当成"有效设计单元"会挡住 ProjectDiagnostic
/// 发布门（IsProjectPublishEligible 要求 Top != null）——于是 include 引入的
/// 宏未定义在新独立打开时就不出诊断。这类源仍归类为弱模块
/// （IsWeakFallbackModulePath）作宽限回退，发布门单独放行它们。
/// 识别标准：读得到、无设计单元 token、被 include 关系闭包引用。
/// </summary>
static class RtlIncludedSourceProbe
{
  /// <summary>
  /// Files above 4 MiB are not read and are treated as unreadable.
  /// </summary>
  const long MaxProbeBytes = 4 * 1024 * 1024;

  // 只认设计单元类关键字；常见上下文宏/类型定义文件（"=begin_keywords"、
  // `define、typedef struct 等）不算"设计单元源"。module/macromodule/
  // primitive/config/package/program/interface/class/checker（含 endXxx 的 id 不算）。
  static readonly HashSet<string> DesignUnitKeywords = new(StringComparer.Ordinal)
  {
    "module", "macromodule", "primitive", "interface",
    "package", "program", "class", "config", "checker"
  };

  /// <summary>
  /// Length -1 with a default timestamp marks a file that is missing or could not be inspected.
  /// </summary>
  sealed record FileFacts(
      long Length,
      DateTime LastWriteUtc,
      bool Readable,
      bool DeclaresDesignUnit,
      IReadOnlyList<string> IncludeLines);

  // 按 (长度, 修改时间) 缓存——每次发布最多重扫文件（打开/保存/Reindex 防抖），
  // 而 HDL 源文件变更频率低。
  static readonly ConcurrentDictionary<string, FileFacts> Facts =
      new(StringComparer.OrdinalIgnoreCase);

  // 结果按"解析状态指纹"缓存：RtlProjectDiagnosticPublisher 被 Reindex 防抖、
  // 打开/关闭、分析完成反复调用。指纹覆盖：项目目录、include 目录、每个可解析源文件的
  // (长度, 修改时间)——任一变⇒废弃。
  static readonly ConcurrentDictionary<string, IReadOnlySet<string>> Results =
      new(StringComparer.Ordinal);

  /// <summary>
  /// 读取失败只能代表"本次没读到"，不能反向制造"宽限 package"。
  /// </summary>
  public static IReadOnlySet<string> IncludedDesignlessSources(
      RtlProject project, string projectDir)
  {
    var files = new List<(string Path, FileFacts Facts)>();
    // The fingerprint string is the cache key; any change in directories, file set, size or write
    // time produces a new key.
    var fp = new StringBuilder(projectDir).Append('|');
    foreach (string inc in project.IncludeDirectories)
      fp.Append(inc).Append(';');
    fp.Append('|');
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (RtlProjectFile f in project.RtlFiles)
    {
      string path = RtlProjectModuleIndexBuilder.NormalizePath(
          RtlProjectFileStore.ResolvePath(projectDir, f.FilePath));
      // Duplicates after normalization and non-analyzable files are skipped, so they neither get
      // scanned nor affect the fingerprint.
      if (!seen.Add(path) || !RtlProjectFilePolicy.IsAnalyzableHdlSource(path)) continue;
      FileFacts facts = FactsOf(path);
      files.Add((path, facts));
      fp.Append(path).Append(':')
        .Append(facts.Length).Append(':')
        .Append(facts.LastWriteUtc.Ticks).Append('|');
    }
    string fingerprint = fp.ToString();
    // A hit returns the same set instance that was stored earlier.
    if (Results.TryGetValue(fingerprint, out IReadOnlySet<string>? cached))
      return cached;

    IReadOnlyList<string> includeRoots = ProjectSourceAccess.BuildMemberIncludeRoots(
        projectDir,
        project.RtlFiles.Select(f => f.FilePath));
    var designless = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach ((string path, FileFacts facts) in files)
    {
      foreach (string lineText in facts.IncludeLines)
      {
        // A null result or empty path means the directive did not resolve, and the line is
        // ignored.
        string? resolved = HdlPreprocessor.ResolveIncludeDirective(
            lineText, path, projectDir, project.IncludeDirectories, includeRoots, 0)
          ?.ResolvedFilePath;
        if (string.IsNullOrEmpty(resolved)) continue;
        string target = RtlProjectModuleIndexBuilder.NormalizePath(resolved);
        // A file that includes itself is not counted.
        if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase)) continue;
        // The target need not be a project file; its facts are probed on demand.
        FileFacts tf = FactsOf(target);
        // 读得到且无设计单元 ⇒ 宏/类型定义类源
        if (tf.Readable && !tf.DeclaresDesignUnit)
          designless.Add(target);
      }
    }

    // 防止长会话下状态累积（典型场景：创建/关闭工程不重启）
    if (Results.Count > 64) Results.Clear();
    Results[fingerprint] = designless;
    return designless;
  }

  static FileFacts FactsOf(string path)
  {
    FileInfo info;
    try
    {
      info = new FileInfo(path);
      if (!info.Exists)
        return new FileFacts(-1, default, false, false, Array.Empty<string>());
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
      or ArgumentException or NotSupportedException)
    {
      return new FileFacts(-1, default, false, false, Array.Empty<string>());
    }
    // The cached facts are reused only when both length and last-write time still match; otherwise
    // the file is probed again and the entry replaced.
    if (Facts.TryGetValue(path, out FileFacts? cached)
      && cached.Length == info.Length && cached.LastWriteUtc == info.LastWriteTimeUtc)
      return cached;
    FileFacts f = Probe(path, info);
    Facts[path] = f;
    return f;
  }

  static FileFacts Probe(string path, FileInfo info)
  {
    // The size check runs before any load, so oversized files are never read.
    if (info.Length > MaxProbeBytes)
      return new FileFacts(info.Length, info.LastWriteTimeUtc, false, false, Array.Empty<string>());
    HdlSourceLoadOutcome loaded = HdlSourceTextLoader.TryLoad(path, MaxProbeBytes);
    if (loaded.Status != HdlSourceLoadStatus.Loaded)
      return new FileFacts(info.Length, info.LastWriteTimeUtc, false, false, Array.Empty<string>());
    string text = loaded.Result!.Text;
    var includeLines = new List<string>();
    // The substring test avoids splitting files that contain no include at all.
    if (text.Contains("`include", StringComparison.Ordinal))
    {
      string[] lines = text.Split('\n');
      foreach (string raw in lines)
      {
        string lineText = raw.TrimEnd('\r');
        // Leading whitespace is allowed; the whole line, minus a trailing carriage return, is kept
        // for the resolver.
        if (lineText.TrimStart().StartsWith("`include", StringComparison.Ordinal))
          includeLines.Add(lineText);
      }
    }
    var declares = false;
    IReadOnlyList<Token> tokens = HdlLexer.Lex(text).Tokens;
    foreach (Token tok in tokens)
    {
      // One matching keyword token is enough, so the scan stops at the first one.
      if (tok.Kind == TokenKind.Keyword && DesignUnitKeywords.Contains(tok.Text))
      {
        declares = true;
        break;
      }
    }
    // Readable is true only on this path, where the text actually loaded.
    return new FileFacts(info.Length, info.LastWriteTimeUtc, true, declares, includeLines);
  }
}
