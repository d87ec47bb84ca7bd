/*
 * Builds string identities for syntax diagnostics so they can be matched and ignored. BuildKey
 * gives a session key from the full lowercased path, severity, anchor, line and column.
 * BuildFingerprint gives a persisted form keyed to a project-relative path, and it drops the
 * location when stable arguments exist. BuildRecord packs both, plus a message hash and the
 * current time, into one ignore record. HashMessage supplies the anchor whenever a diagnostic has
 * no rule id.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalnoLor;

static class RtlDiagnosticKeyBuilder
{
  public static string BuildKey(HdlSyntaxError err)
  {
    string fileNorm = NormalizePath(err.FilePath);
    // The rule id wins when present; otherwise a truncated SHA-256 of the message stands in, so
    // rule-less errors with different wording get different keys.
    string ruleOrMsg = !string.IsNullOrEmpty(err.RuleId) ? err.RuleId! : HashMessage(err.Message);
    return string.Format(CultureInfo.InvariantCulture,
        "{0}|{1}|{2}|{3}|{4}",
        fileNorm, err.Severity, ruleOrMsg, err.Line, err.Column);
  }

  /// <summary>
  /// 持久化忽略记录用的指纹：路径取工程相对路径（不含工程目录本身），
  /// 锚点为 RuleId 或 message hash；有 StableArguments ⇒ 不带 line/column，
  /// 否则带 line/column/length。
  /// </summary>
  public static string BuildFingerprint(HdlSyntaxError err, string? projectDirectory)
  {
    string relPath;
    if (projectDirectory != null)
    {
      // If the stored-path conversion throws, the absolute lowercased path is used instead, so a
      // fingerprint is still produced.
      try { relPath = RtlProjectFileStore.ToStoredPath(projectDirectory, err.FilePath); }
      catch { relPath = NormalizePath(err.FilePath); }
    }
    else
    {
      relPath = NormalizePath(err.FilePath);
    }
    string relNorm = NormalizeRelPathForCompare(relPath);

    string anchor = !string.IsNullOrEmpty(err.RuleId) ? err.RuleId! : HashMessage(err.Message);

    // Stable arguments let the fingerprint survive edits that move the diagnostic; e.g. anchor
    // "R1", path "rtl/top.sv", args ["a ", " b"] yields "R1|rtl/top.sv|sa:a,b".
    if (err.StableArguments.Count > 0)
    {
      string args = string.Join(",", err.StableArguments.Select(a => (a ?? "").Trim()));
      return string.Format(CultureInfo.InvariantCulture,
        "{0}|{1}|sa:{2}", anchor, relNorm, args);
    }
    // A missing Length is written as 0.
    return string.Format(CultureInfo.InvariantCulture,
        "{0}|{1}|loc:{2}:{3}:{4}",
      anchor, relNorm, err.Line, err.Column, err.Length.GetValueOrDefault());
  }

  public static string NormalizePath(string path)
  {
    try
    {
      // Lowercasing makes key comparison case-insensitive; GetFullPath can throw on malformed
      // paths, hence the raw-path fallback.
      return Path.GetFullPath(path).ToLowerInvariant();
    }
    catch
    {
      return path.ToLowerInvariant();
    }
  }

  /// <summary>
  /// Relative project/include-domain path for persisted ignore fingerprints.
  /// </summary>
  public static string NormalizeRelPathForCompare(string? relPath) =>
      (relPath ?? "").Trim().Replace('\\', '/').ToLowerInvariant();

  public static RtlIgnoredProjectDiagnostic BuildRecord(HdlSyntaxError err, string? projectDirectory)
  {
    string? rel = null;
    if (projectDirectory != null)
    {
      // This relative path comes from Path.GetRelativePath directly and stays null if that throws.
      try { rel = Path.GetRelativePath(projectDirectory, err.FilePath); }
      catch { rel = null; }
    }

    return new RtlIgnoredProjectDiagnostic
    {
      Key = BuildKey(err),
      FilePath = err.FilePath,
      RelativeFilePath = rel,
      RuleId = err.RuleId,
      Severity = err.Severity.ToString(),
      Line = err.Line,
      Column = err.Column,
      Title = err.HasRuleMapping ? err.RuleTitle : null,
      MessageHash = HashMessage(err.Message),
      Fingerprint = BuildFingerprint(err, projectDirectory),
      IgnoredAt = DateTimeOffset.Now
    };
  }

  internal static string HashMessage(string message)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(message ?? "");
    byte[] hash = SHA256.HashData(bytes);
    // Sixteen hex characters keep the first 8 bytes of the digest; a null message hashes as the
    // empty string.
    return Convert.ToHexString(hash)[..16];
  }
}
