/*
 * Keeps a project's diagnostic ignores in three lists on RtlProject: individual ignore records,
 * scope rules (project, file, folder) and restore exceptions that bring rows back from under
 * broader rules. The Ignore and Restore methods each edit those lists and report whether anything
 * changed. Each one also clears records that would otherwise override the new choice. BuildIndex
 * copies the project lists into hash sets on DiagnosticSuppressionIndex, together with the
 * editing-session ignores it is given. IsIgnored and DescribeSuppression then test a diagnostic
 * against those sets in a fixed order, so later edits to the project lists are not seen until
 * BuildIndex runs again.
 */
using TalnoLor.Project;

namespace TalnoLor
{
    /// <summary>Group and individual suppressions; individual runs before broader scopes where applicable.</summary>
    internal static class DiagnosticSuppressionService
    {
        /// <summary>
        /// Turns the project's lists into lookup sets so that each IsIgnored call does hash lookups
        /// instead of list scans. The session collections are stored as the same objects passed in,
        /// not copied.
        /// </summary>
        public static DiagnosticSuppressionIndex BuildIndex(
            RtlProject project,
            string projectDirectory,
            IReadOnlyCollection<string> tabIgnoredDiagnosticKeys,
            IReadOnlyCollection<string> tabIgnoredRuleIds,
            string? tabFilePath)
        {
            // The session file path is canonicalised with NormalizePath because IsIgnored compares
            // it against NormalizePath of the diagnostic's file path.
            var index = new DiagnosticSuppressionIndex(projectDirectory)
            {
                TabIgnoredDiagnosticKeys = tabIgnoredDiagnosticKeys,
                TabIgnoredRuleIds = tabIgnoredRuleIds,
                TabFilePathCanonical = string.IsNullOrEmpty(tabFilePath)
                    ? null
                    : RtlDiagnosticKeyBuilder.NormalizePath(tabFilePath),
            };

            // Without a project or a directory, only the session data applies. MemberFiles stays
            // empty, so no file counts as a member and every project-level check is skipped.
            if (project == null || projectDirectory == null)
            {
                return index;
            }

            // A record may carry a Key, a Fingerprint or both. Each goes into its own set, and
            // empty values are skipped so they can never match.
            foreach (RtlIgnoredProjectDiagnostic ignored in project.IgnoredDiagnostics)
            {
                if (!string.IsNullOrEmpty(ignored.Key))
                {
                    index.LegacyKeys.Add(ignored.Key);
                }
                if (!string.IsNullOrEmpty(ignored.Fingerprint))
                {
                    index.Fingerprints.Add(ignored.Fingerprint);
                }
            }

            // Rules without a rule id are dropped. Scopes other than Project, File and Folder fall
            // through the switch and are not indexed.
            foreach (RtlDiagnosticSuppressionRule rule in project.DiagnosticSuppressionRules)
            {
                if (string.IsNullOrEmpty(rule.RuleId))
                {
                    continue;
                }

                switch (rule.Scope)
                {
                    case RtlDiagnosticSuppressionScope.Project:
                        index.ProjectRuleIds.Add(rule.RuleId);
                        break;
                    case RtlDiagnosticSuppressionScope.File:
                        if (rule.FilePath != null)
                        {
                            // File rules are keyed by the NormalizeRelPathForCompare form. This is
                            // the same form MemberFiles stores as its values, so IsIgnored can
                            // look up the pair (relCanon, ruleId) directly.
                            index.FileRules.Add((RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(rule.FilePath), rule.RuleId));
                        }
                        break;
                    case RtlDiagnosticSuppressionScope.Folder:
                        // A folder rule is kept only if its path resolves as project-relative and
                        // its canonical form is not empty. For example, "." or "./" canonicalises
                        // to "" and is dropped, so a folder rule can never stand for the whole
                        // project.
                        if (IsUsableFolder(projectDirectory, rule.FilePath, out string? folderCanon))
                        {
                            if (!index.FolderRules.TryGetValue(rule.RuleId, out List<(string, string)>? list))
                            {
                                // Creates the list for the rule id on first use and stores it in
                                // the dictionary in the same statement.
                                index.FolderRules[rule.RuleId] = list = new List<(string, string)>();
                            }

                            // The canonical folder is used for matching and the stored text for
                            // the message in DescribeSuppression. Both are non-null here because
                            // IsUsableFolder returns true only after a non-blank check and a
                            // non-empty canonical form.
                            list.Add((folderCanon!, rule.FilePath!));
                        }
                        break;
                }
            }

            // Only Individual and File restore exceptions are indexed. Individual ones are matched
            // by fingerprint and File ones by the (relative path, rule id) pair.
            foreach (RtlDiagnosticRestoreException exception in project.DiagnosticRestoreExceptions)
            {
                switch (exception.Scope)
                {
                    case RtlDiagnosticSuppressionScope.Individual:
                        if (!string.IsNullOrEmpty(exception.Fingerprint))
                        {
                            index.IndividualExceptionFingerprints.Add(exception.Fingerprint);
                        }
                        break;
                    case RtlDiagnosticSuppressionScope.File:
                        if (exception.FilePath != null && !string.IsNullOrEmpty(exception.RuleId))
                        {
                            index.FileExceptions.Add((RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(exception.FilePath), exception.RuleId));
                        }
                        break;
                }
            }

            // MemberFiles maps the normalised absolute path to the relative compare form, and it
            // decides whether a diagnostic's file belongs to the project. An entry that fails to
            // resolve is skipped instead of failing the whole build. When two entries resolve to
            // the same file, the first one wins.
            foreach (RtlProjectFile entry in project.RtlFiles)
            {
                string absolute;
                try
                {
                    absolute = RtlProjectFileStore.ResolvePath(projectDirectory, entry.FilePath);
                }
                catch
                {
                    continue;
                }

                string canonSlash = RtlDiagnosticKeyBuilder.NormalizePath(absolute);
                if (!index.MemberFiles.ContainsKey(canonSlash))
                {
                    index.MemberFiles[canonSlash] = RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(entry.FilePath);
                }
            }

            return index;
        }

        /// <summary>Suppress one syntax row; drops its individual restore exception.</summary>
        public static bool IgnoreIndividual(RtlProject project, HdlSyntaxError err, string projectDirectory)
        {
            // Both forms are computed because an existing record may match on either one; a record
            // may hold only a Key.
            string fp = RtlDiagnosticKeyBuilder.BuildFingerprint(err, projectDirectory);
            string key = RtlDiagnosticKeyBuilder.BuildKey(err);

            // The individual restore exception is removed first. IsIgnored checks
            // IndividualExceptionFingerprints before anything else, so a leftover exception would
            // keep the row visible despite the new ignore.
            bool changed = project.DiagnosticRestoreExceptions.RemoveAll(e =>
                e.Scope == RtlDiagnosticSuppressionScope.Individual && e.Fingerprint == fp) > 0;

            // A record is added only if none matches by key or fingerprint, which avoids
            // duplicates. The method returns true if either list changed.
            if (!project.IgnoredDiagnostics.Any(i => i.Key == key || (i.Fingerprint != null && i.Fingerprint == fp)))
            {
                project.IgnoredDiagnostics.Add(RtlDiagnosticKeyBuilder.BuildRecord(err, projectDirectory));
                changed = true;
            }

            return changed;
        }

        /// <summary>Suppress all of one rule in a file; drops this file's restore exceptions for that rule.</summary>
        public static bool IgnoreFileScope(RtlProject project, string ruleId, string storedRelPath)
        {
            // Restore exceptions of any scope for this rule and file are removed. Individual and
            // file exceptions are both checked before FileRules in IsIgnored, so keeping them
            // would stop the new rule from taking effect.
            string canon = RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(storedRelPath);
            bool changed = project.DiagnosticRestoreExceptions.RemoveAll(e =>
                e.RuleId == ruleId
                && e.FilePath != null
                && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(e.FilePath) == canon) > 0;

            if (!project.DiagnosticSuppressionRules.Any(r =>
                    r.Scope == RtlDiagnosticSuppressionScope.File
                    && r.RuleId == ruleId
                    && r.FilePath != null
                    && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(r.FilePath) == canon))
            {
                project.DiagnosticSuppressionRules.Add(new RtlDiagnosticSuppressionRule
                {
                    Scope = RtlDiagnosticSuppressionScope.File,
                    RuleId = ruleId,
                    FilePath = storedRelPath,
                    CreatedAt = DateTimeOffset.Now,
                });
                changed = true;
            }

            return changed;
        }

        /// <summary>Suppress all of one rule in every file under a directory; drops covered restore exceptions.</summary>
        public static bool IgnoreFolderScope(RtlProject project, string ruleId, string storedFolder)
        {
            // An empty canonical form means a blank folder or the project root (for example "./").
            // Nothing is stored and false is returned.
            string canon = FolderCanon(storedFolder);
            if (canon.Length == 0)
            {
                return false;
            }

            // Removes exceptions of any scope for this rule whose file lies within the folder, so
            // the folder rule reaches rows that had been restored individually or per file.
            bool changed = project.DiagnosticRestoreExceptions.RemoveAll(e =>
                e.RuleId == ruleId
                && e.FilePath != null
                && ProjectPathPolicy.IsStoredPathWithin(RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(e.FilePath), canon)) > 0;

            if (!project.DiagnosticSuppressionRules.Any(r =>
                    r.Scope == RtlDiagnosticSuppressionScope.Folder
                    && r.RuleId == ruleId
                    && r.FilePath != null
                    && FolderCanon(r.FilePath) == canon))
            {
                project.DiagnosticSuppressionRules.Add(new RtlDiagnosticSuppressionRule
                {
                    Scope = RtlDiagnosticSuppressionScope.Folder,
                    RuleId = ruleId,
                    FilePath = storedFolder.Replace('\\', '/').TrimEnd('/'),
                    CreatedAt = DateTimeOffset.Now,
                });
                changed = true;
            }

            return changed;
        }

        /// <summary>Remove ignores governing one folder subtree (folder rule, individual ignores and restore exceptions beneath it).</summary>
        public static bool RestoreFolderScope(RtlProject project, string ruleId, string storedFolder)
        {
            // Same root guard as IgnoreFolderScope: a folder that canonicalises to "" changes
            // nothing.
            string canon = FolderCanon(storedFolder);
            if (canon.Length == 0)
            {
                return false;
            }

            // Only the folder rule whose canonical path equals this folder is removed. Folder
            // rules on subfolders or parent folders of this folder, file rules beneath it and a
            // project rule all stay in place. No restore exception is added, so a project rule for
            // the same id still hides these rows afterwards.
            bool changed = project.DiagnosticSuppressionRules.RemoveAll(r =>
                r.Scope == RtlDiagnosticSuppressionScope.Folder
                && r.RuleId == ruleId
                && r.FilePath != null
                && FolderCanon(r.FilePath) == canon) > 0;
            // Drops individual ignores for this rule whose relative file path lies within the
            // folder. Records without a RelativeFilePath are not matched here.
            changed |= project.IgnoredDiagnostics.RemoveAll(i =>
                i.RuleId == ruleId
                && i.RelativeFilePath != null
                && ProjectPathPolicy.IsStoredPathWithin(RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(i.RelativeFilePath), canon)) > 0;
            // Only Individual restore exceptions beneath the folder are removed; file-scope
            // exceptions are left.
            changed |= project.DiagnosticRestoreExceptions.RemoveAll(e =>
                e.Scope == RtlDiagnosticSuppressionScope.Individual
                && e.RuleId == ruleId
                && e.FilePath != null
                && ProjectPathPolicy.IsStoredPathWithin(RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(e.FilePath), canon)) > 0;

            return changed;
        }

        /// <summary>Remove a stored suppression rule by scope, rule and (canonical) path.</summary>
        public static bool RemoveSuppressionRule(RtlProject project, RtlDiagnosticSuppressionScope scope, string ruleId, string? storedPath)
        {
            // A null path matches only rules stored with no path, such as project rules. Otherwise
            // both sides are canonicalised in the way their scope requires before comparing.
            string? canon = storedPath == null ? null : PathCanon(scope, storedPath);
            return project.DiagnosticSuppressionRules.RemoveAll(r =>
                r.Scope == scope
                && r.RuleId == ruleId
                && (canon == null ? r.FilePath == null : r.FilePath != null && PathCanon(scope, r.FilePath) == canon)) > 0;
        }

        /// <summary>
        /// Folder paths additionally lose leading "./" and trailing slashes, so "./rtl/" and "rtl"
        /// compare equal. Other scopes use the plain relative compare form.
        /// </summary>
        private static string PathCanon(RtlDiagnosticSuppressionScope scope, string stored) =>
            scope == RtlDiagnosticSuppressionScope.Folder
                ? FolderCanon(stored)
                : RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(stored);

        /// <summary>Folder rules for a rule id whose canonical folder prefix covers a file, most specific folder first.</summary>
        public static IReadOnlyList<string> CoveringFolderRules(RtlProject project, string ruleId, string fileRelCanon) =>
            project.DiagnosticSuppressionRules
                .Where(r => r.Scope == RtlDiagnosticSuppressionScope.Folder
                            && r.RuleId == ruleId
                            && r.FilePath != null
                            && ProjectPathPolicy.IsStoredPathWithin(fileRelCanon, FolderCanon(r.FilePath)))
                .OrderByDescending(r => FolderCanon(r.FilePath).Length)
                .Select(r => r.FilePath!)
                .ToList();

        /// <summary>
        /// Canonical folder form used for every folder comparison in the service and the index. If
        /// normalisation yields "./rtl/core/", TrimEnd gives "./rtl/core" and the loop gives
        /// "rtl/core". A value of "./" becomes "." and is then mapped to "".
        /// </summary>
        internal static string FolderCanon(string storedFolder)
        {
            string slash = RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(storedFolder).TrimEnd('/');
            // Loops so that repeated prefixes such as "././rtl" are all stripped.
            while (slash.StartsWith("./", StringComparison.Ordinal))
            {
                slash = slash[2..];
            }

            // The project root maps to "", which every caller treats as not a usable folder.
            return slash == "." ? "" : slash;
        }

        /// <summary>
        /// canon is set before the early returns so the out parameter is always assigned. A path is
        /// rejected when it is blank, when ProjectPathPolicy does not resolve it as
        /// project-relative, or when it canonicalises to the root.
        /// </summary>
        private static bool IsUsableFolder(string projectDirectory, string? storedFolder, out string? canon)
        {
            canon = "";
            if (string.IsNullOrWhiteSpace(storedFolder))
            {
                return false;
            }

            ProjectPathResolution resolution = ProjectPathPolicy.Resolve(projectDirectory, storedFolder);
            if (resolution.Kind != ProjectPathKind.ProjectRelative)
            {
                return false;
            }

            canon = FolderCanon(storedFolder);
            return canon.Length > 0;
        }

        /// <summary>Suppress a rule project-wide; group ignore supersedes other scopes.</summary>
        public static bool IgnoreProjectScope(RtlProject project, string ruleId)
        {
            // Every restore exception for this rule, in any file and of any scope, is removed, so
            // the project rule hides all of the rule's rows. File rules, folder rules and
            // individual ignores for the rule are kept.
            bool changed = project.DiagnosticRestoreExceptions.RemoveAll(e => e.RuleId == ruleId) > 0;

            if (!project.DiagnosticSuppressionRules.Any(r =>
                    r.Scope == RtlDiagnosticSuppressionScope.Project && r.RuleId == ruleId))
            {
                project.DiagnosticSuppressionRules.Add(new RtlDiagnosticSuppressionRule
                {
                    Scope = RtlDiagnosticSuppressionScope.Project,
                    RuleId = ruleId,
                    CreatedAt = DateTimeOffset.Now,
                });
                changed = true;
            }

            return changed;
        }

        /// <summary>Restore one row; records a restore exception only when broader ignores would otherwise hide it.</summary>
        public static bool RestoreIndividual(RtlProject project, HdlSyntaxError err, string projectDirectory)
        {
            // Fingerprint and key are both computed because an ignore record may match on either
            // one.
            string fp = RtlDiagnosticKeyBuilder.BuildFingerprint(err, projectDirectory);
            string key = RtlDiagnosticKeyBuilder.BuildKey(err);

            // Removes every individual ignore matching this row, whether by key or by fingerprint.
            bool changed = project.IgnoredDiagnostics.RemoveAll(i =>
                i.Key == key || (i.Fingerprint != null && i.Fingerprint == fp)) > 0;

            // An exception is needed only when a file, folder or project rule would still hide the
            // row and no file-scope exception already shows it. Existing exceptions with the same
            // fingerprint prevent duplicates. For example, under a project rule X, restoring one
            // row adds its fingerprint, and IsIgnored then returns false at its first check.
            if (!string.IsNullOrEmpty(err.RuleId)
                && projectDirectory != null
                && IsCoveredByUnshieldedRule(project, err.RuleId, err.FilePath, projectDirectory)
                && !project.DiagnosticRestoreExceptions.Any(e =>
                    e.Scope == RtlDiagnosticSuppressionScope.Individual && e.Fingerprint == fp))
            {
                project.DiagnosticRestoreExceptions.Add(new RtlDiagnosticRestoreException
                {
                    Scope = RtlDiagnosticSuppressionScope.Individual,
                    Fingerprint = fp,
                    RuleId = err.RuleId,
                    FilePath = ToStoredRel(err.FilePath, projectDirectory),
                    CreatedAt = DateTimeOffset.Now,
                });
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Restore all of one rule in a file: drop file-scoped ignore rules, individual ignores
        /// and individual restore exceptions on that file. Insert a file-scoped restore exception if broader ignores remain.
        /// </summary>
        public static bool RestoreFileScope(RtlProject project, string ruleId, string storedRelPath)
        {
            // Paths are compared in canonical form, but storedRelPath is saved as given in any new
            // exception.
            string canon = RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(storedRelPath);
            bool changed = false;

            // Removes the file-scope ignore rule for this rule and file.
            changed |= project.DiagnosticSuppressionRules.RemoveAll(r =>
                r.Scope == RtlDiagnosticSuppressionScope.File
                && r.RuleId == ruleId
                && r.FilePath != null
                && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(r.FilePath) == canon) > 0;

            // Individual ignores are matched by RelativeFilePath or by FilePath through
            // MatchesStoredFile.
            changed |= project.IgnoredDiagnostics.RemoveAll(i =>
                i.RuleId == ruleId
                && MatchesStoredFile(i, canon)) > 0;

            // Individual restore exceptions on the file are dropped. Either a file exception added
            // below now covers the whole file, or no broader rule remains for them to override.
            changed |= project.DiagnosticRestoreExceptions.RemoveAll(e =>
                e.Scope == RtlDiagnosticSuppressionScope.Individual
                && e.RuleId == ruleId
                && e.FilePath != null
                && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(e.FilePath) == canon) > 0;

            // IsIgnored checks FileExceptions before folder and project rules, so an exception
            // here re-shows the file while those rules stay in place. For example, with a folder
            // rule X on "rtl", restoring "rtl/a.v" adds the file exception ("rtl/a.v", X).
            if (project.DiagnosticSuppressionRules.Any(r =>
                        r.Scope == RtlDiagnosticSuppressionScope.Project && r.RuleId == ruleId)
                || CoveringFolderRules(project, ruleId, canon).Count > 0)
            {
                if (!project.DiagnosticRestoreExceptions.Any(e =>
                        e.Scope == RtlDiagnosticSuppressionScope.File
                        && e.RuleId == ruleId
                        && e.FilePath != null
                        && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(e.FilePath) == canon))
                {
                    project.DiagnosticRestoreExceptions.Add(new RtlDiagnosticRestoreException
                    {
                        Scope = RtlDiagnosticSuppressionScope.File,
                        RuleId = ruleId,
                        FilePath = storedRelPath,
                        CreatedAt = DateTimeOffset.Now,
                    });
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>Clear project-wide ignore; removes all per-rule suppression records in the project.</summary>
        public static bool RestoreProjectScope(RtlProject project, string ruleId)
        {
            // Removes every rule, ignore record and restore exception for this rule id, whatever
            // its scope or file. Restoring at project level therefore also clears file and folder
            // ignores.
            bool changed = project.DiagnosticSuppressionRules.RemoveAll(r => r.RuleId == ruleId) > 0;
            changed |= project.IgnoredDiagnostics.RemoveAll(i => i.RuleId == ruleId) > 0;
            changed |= project.DiagnosticRestoreExceptions.RemoveAll(e => e.RuleId == ruleId) > 0;
            return changed;
        }

        /// <summary>
        /// True when a file, folder or project rule would hide this rule's rows in the file and no
        /// file-scope restore exception already shows them.
        /// </summary>
        private static bool IsCoveredByUnshieldedRule(
            RtlProject project,
            string ruleId,
            string filePath,
            string projectDirectory)
        {
            // The diagnostic's file path is converted to the stored relative form so it compares
            // equal to the paths held in rules and exceptions.
            string canon = RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(ToStoredRel(filePath, projectDirectory));
            if (project.DiagnosticRestoreExceptions.Any(e =>
                    e.Scope == RtlDiagnosticSuppressionScope.File
                    && e.RuleId == ruleId
                    && e.FilePath != null
                    && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(e.FilePath) == canon))
            {
                // A file exception already re-shows the whole file, so an individual exception
                // would add nothing.
                return false;
            }

            bool byFile = project.DiagnosticSuppressionRules.Any(r =>
                r.Scope == RtlDiagnosticSuppressionScope.File
                && r.RuleId == ruleId
                && r.FilePath != null
                && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(r.FilePath) == canon);

            bool byFolder = CoveringFolderRules(project, ruleId, canon).Count > 0;

            bool byProject = project.DiagnosticSuppressionRules.Any(r =>
                r.Scope == RtlDiagnosticSuppressionScope.Project && r.RuleId == ruleId);

            return byFile || byFolder || byProject;
        }

        /// <summary>
        /// Falls back to the NormalizePath form of the given path when ToStoredPath throws, so
        /// callers always get a string.
        /// </summary>
        private static string ToStoredRel(string filePath, string projectDirectory)
        {
            try
            {
                return RtlProjectFileStore.ToStoredPath(projectDirectory, filePath);
            }
            catch
            {
                return RtlDiagnosticKeyBuilder.NormalizePath(filePath);
            }
        }

        /// <summary>
        /// Checks RelativeFilePath first and then FilePath, both in compare form, so a record
        /// matches whichever path form it was stored with.
        /// </summary>
        private static bool MatchesStoredFile(RtlIgnoredProjectDiagnostic record, string canonRelPath)
        {
            if (record.RelativeFilePath != null && RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(record.RelativeFilePath) == canonRelPath)
            {
                return true;
            }

            return RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(record.FilePath) == canonRelPath;
        }
    }

    /// <summary>
    /// Snapshot built by BuildIndex and then only read. Its sets mirror the project lists in the
    /// canonical forms that IsIgnored looks up.
    /// </summary>
    internal sealed class DiagnosticSuppressionIndex
    {
        /// <summary>
        /// Kept so fingerprints are built with the same project directory as the stored records.
        /// </summary>
        private readonly string _projectDirectory;

        /// <summary>
        /// Keys from ignore records, checked only for files that belong to the project.
        /// </summary>
        public HashSet<string> LegacyKeys { get; } = new(StringComparer.Ordinal);

        public HashSet<string> Fingerprints { get; } = new(StringComparer.Ordinal);

        public HashSet<string> ProjectRuleIds { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Pairs of relative compare path and rule id. The default tuple equality compares the
        /// strings ordinally.
        /// </summary>
        public HashSet<(string File, string RuleId)> FileRules { get; } = new();

        /// <summary>Folder-scoped group ignores: rule id to (canonical folder path, stored folder) entries.</summary>
        public Dictionary<string, List<(string Folder, string Stored)>> FolderRules { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Fingerprints of individually restored rows. For member files they override every other
        /// ignore.
        /// </summary>
        public HashSet<string> IndividualExceptionFingerprints { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Pairs of path and rule id with a file-scope restore exception. They override file,
        /// folder and project rules.
        /// </summary>
        public HashSet<(string File, string RuleId)> FileExceptions { get; } = new();

        /// <summary>
        /// Normalised absolute path mapped to the relative compare form. A file outside this map is
        /// not a member, and project records do not apply to it.
        /// </summary>
        public Dictionary<string, string> MemberFiles { get; } = new(StringComparer.Ordinal);

        public DiagnosticSuppressionIndex(string projectDirectory)
        {
            _projectDirectory = projectDirectory;
        }

        /// <summary>
        /// Session-level ignores by diagnostic key, applied to any file.
        /// </summary>
        public IReadOnlyCollection<string>? TabIgnoredDiagnosticKeys { get; init; }

        /// <summary>
        /// Session-level rule ignores, applied only to the session's file and only when it is not a
        /// project member.
        /// </summary>
        public IReadOnlyCollection<string>? TabIgnoredRuleIds { get; init; }

        /// <summary>
        /// NormalizePath form of the session's file path, or null when no path was given.
        /// </summary>
        public string? TabFilePathCanonical { get; init; }

        /// <summary>
        /// Check order for member files: individual exception (show), individual ignore (hide),
        /// session key (hide), file exception (show), file rule, folder rule, project rule (hide).
        /// For a file outside the project, only the session key and the session rule checks can
        /// hide a row.
        /// </summary>
        public bool IsIgnored(HdlSyntaxError err)
        {
            // Project-stored records apply only when the diagnostic's file is in MemberFiles.
            bool isMember = MemberFiles.TryGetValue(RtlDiagnosticKeyBuilder.NormalizePath(err.FilePath), out string? relCanon);
            string? fingerprint = null;
            if (isMember)
            {
                // The fingerprint is built only for member files, where it is actually compared.
                fingerprint = RtlDiagnosticKeyBuilder.BuildFingerprint(err, _projectDirectory);
                if (IndividualExceptionFingerprints.Contains(fingerprint))
                {
                    return false;
                }

                // The Count check avoids building a key when there are no key-only records.
                if (Fingerprints.Contains(fingerprint)
                    || (LegacyKeys.Count > 0 && LegacyKeys.Contains(RtlDiagnosticKeyBuilder.BuildKey(err))))
                {
                    return true;
                }
            }

            // A session key hides the row whether or not the file is a member, but only after
            // project individual exceptions have been checked.
            if (TabIgnoredDiagnosticKeys is { Count: > 0 } tabDiagnostics
                && tabDiagnostics.Contains(err.DiagnosticKey))
            {
                return true;
            }

            string? ruleId = err.RuleId;
            // Rows without a rule id can be hidden only individually.
            if (string.IsNullOrEmpty(ruleId))
            {
                return false;
            }

            // The file exception wins over every scope rule. The remaining checks then go from
            // narrowest to widest: file, then folder, then project.
            if (isMember && relCanon != null)
            {
                if (FileExceptions.Contains((relCanon, ruleId)))
                {
                    return false;
                }

                if (FileRules.Contains((relCanon, ruleId)))
                {
                    return true;
                }

                if (CoveringFolder(relCanon, ruleId) != null)
                {
                    return true;
                }

                if (ProjectRuleIds.Contains(ruleId))
                {
                    return true;
                }
            }
            else if (TabIgnoredRuleIds is { Count: > 0 } tabRules
                     && TabFilePathCanonical != null
                     && RtlDiagnosticKeyBuilder.NormalizePath(err.FilePath) == TabFilePathCanonical
                     && tabRules.Contains(ruleId))
            {
                // Session rule ignores apply only to a file outside the project that equals the
                // session's own file.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the same checks in the same order as IsIgnored and returns a message wherever
        /// IsIgnored would return true, or null otherwise. A change to one method's order must be
        /// made in the other as well.
        /// </summary>
        public string? DescribeSuppression(HdlSyntaxError err)
        {
            bool isMember = MemberFiles.TryGetValue(RtlDiagnosticKeyBuilder.NormalizePath(err.FilePath), out string? relCanon);
            if (isMember)
            {
                var fingerprint = RtlDiagnosticKeyBuilder.BuildFingerprint(err, _projectDirectory);
                if (IndividualExceptionFingerprints.Contains(fingerprint))
                {
                    return null;
                }

                if (Fingerprints.Contains(fingerprint)
                    || (LegacyKeys.Count > 0 && LegacyKeys.Contains(RtlDiagnosticKeyBuilder.BuildKey(err))))
                {
                    return "Suppressed individually in this project.";
                }
            }

            if (TabIgnoredDiagnosticKeys is { Count: > 0 } tabDiagnostics
                && tabDiagnostics.Contains(err.DiagnosticKey))
            {
                return "Suppressed individually for this editing session.";
            }

            string? ruleId = err.RuleId;
            if (string.IsNullOrEmpty(ruleId))
            {
                return null;
            }

            if (isMember && relCanon != null)
            {
                if (FileExceptions.Contains((relCanon, ruleId)))
                {
                    return null;
                }

                if (FileRules.Contains((relCanon, ruleId)))
                {
                    return $"Rule {ruleId} is suppressed for this file in the project.";
                }

                string? coveringFolder = CoveringFolder(relCanon, ruleId);
                if (coveringFolder != null)
                {
                    // Shows the stored folder text with "/" appended. IgnoreFolderScope stores
                    // folders without a trailing slash.
                    return $"Rule {ruleId} is suppressed for the folder '{coveringFolder}/' in the project.";
                }

                if (ProjectRuleIds.Contains(ruleId))
                {
                    return $"Rule {ruleId} is suppressed for the whole project.";
                }
            }
            else if (TabIgnoredRuleIds is { Count: > 0 } tabRules
                     && TabFilePathCanonical != null
                     && RtlDiagnosticKeyBuilder.NormalizePath(err.FilePath) == TabFilePathCanonical
                     && tabRules.Contains(ruleId))
            {
                return $"Rule {ruleId} is suppressed for this file for this editing session.";
            }

            return null;
        }

        /// <summary>Folder whose scope ignore covers this file, for diagnostics.</summary>
        private string? CoveringFolder(string relCanon, string ruleId)
        {
            // Returns the stored text of the first folder entry for the rule whose folder contains
            // the file, in the order the rules appear in the project.
            if (FolderRules.Count == 0 || !FolderRules.TryGetValue(ruleId, out List<(string Folder, string Stored)>? entries))
            {
                return null;
            }

            foreach ((string folderCanon, string stored) in entries)
            {
                // relCanon is the member file's relative compare form and folderCanon is the
                // FolderCanon form kept by BuildIndex.
                if (ProjectPathPolicy.IsStoredPathWithin(relCanon, folderCanon))
                {
                    return stored;
                }
            }

            return null;
        }
    }
}
