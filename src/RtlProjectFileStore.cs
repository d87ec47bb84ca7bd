using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using TalnoLor.Files;

namespace TalnoLor;

/// <summary>
/// Loads and atomically saves .rtlstation project files (UTF-8 JSON), and converts between
/// absolute file paths (used at runtime) and project-relative stored paths (used in the file).
/// </summary>
internal static class RtlProjectFileStore
{
    /// <summary>
    /// The same options are used for load, clone and save, so property names round-trip in
    /// camelCase and a saved file reads back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Older projects may contain this property on every file record. Load drops it from the
    /// unknown properties so it is not written back on save.
    /// </summary>
    internal static readonly string[] RetiredFileKeys = ["isProjectRelated"];

    /// <summary>Reads and parses the given .rtlstation file. Missing project collections are initialized empty
    /// (deserialization bypasses constructors, which would otherwise leave them null).</summary>
    internal static RtlProject Load(string projectFilePath)
    {
        RtlProject? project = Deserialize(BoundedTextFileReader.ReadMetadata(projectFilePath));
        if (project is null) throw new InvalidDataException("Project file is empty or not valid RTLStation project JSON.");
        project.ProjectFilePath = Path.GetFullPath(projectFilePath);      // runtime-only, never serialized
        // Dropping retired keys in Normalize changes the in-memory record, but a freshly loaded
        // project still starts clean.
        project.IsDirty = false;
        return project;
    }

    internal static RtlProject? Deserialize(string json) =>
        Normalize(JsonSerializer.Deserialize<RtlProject>(json, JsonOpts));

    /// <summary>
    /// A serialize/deserialize round trip gives a deep copy that also goes through Normalize.
    /// </summary>
    internal static RtlProject Clone(RtlProject project) =>
        Deserialize(JsonSerializer.Serialize(project, JsonOpts))
        ?? throw new InvalidOperationException("The project could not be copied.");

    private static RtlProject? Normalize(RtlProject? project)
    {
        if (project is null) return null;
        project.RtlFiles ??= [];
        project.IncludeDirectories ??= [];
        project.IgnoredDiagnostics ??= [];
        project.DiagnosticSuppressionRules ??= [];
        project.DiagnosticRestoreExceptions ??= [];
        project.ModuleDefinitionPreferences ??= [];
        project.IpComponents ??= [];
        project.ConstraintsFiles ??= [];
        // JSON arrays may hold literal nulls, for example [null], which would otherwise reach
        // every consumer of these lists.
        project.RtlFiles.RemoveAll(f => f is null);
        project.IncludeDirectories.RemoveAll(d => d is null);
        project.IgnoredDiagnostics.RemoveAll(d => d is null);
        project.DiagnosticSuppressionRules.RemoveAll(r => r is null);
        project.DiagnosticRestoreExceptions.RemoveAll(r => r is null);
        project.ModuleDefinitionPreferences.RemoveAll(p => p is null);
        project.IpComponents.RemoveAll(n => n is null);
        project.ConstraintsFiles.RemoveAll(c => c is null);
        foreach (var f in project.RtlFiles)
        {
            f.FilePath ??= "";
            f.DeclaredUnits?.RemoveAll(u => u is null);
            foreach (var unit in f.DeclaredUnits ?? [])
            {
                unit.Name ??= ""; unit.Kind ??= "module";
            }
            if (f.UnknownProperties is { Count: > 0 } unknown)
            {
                foreach (var key in RetiredFileKeys) unknown.Remove(key);
                // An emptied bag is set to null, so a record that only carried retired keys ends
                // up with no unknown properties.
                if (unknown.Count == 0) f.UnknownProperties = null;
            }
        }
        foreach (var preference in project.ModuleDefinitionPreferences) { preference.ModuleName ??= ""; preference.FilePath ??= ""; }
        return project;
    }

    /// <summary>Atomically saves the project to the given .rtlstation file path: the final path is never
    /// replaced by a partially written file, and a move that fails falls back to a replace.</summary>
    internal static void Save(RtlProject project, string projectFilePath)
    {
        project.ProjectFilePath = Path.GetFullPath(projectFilePath);
        // Stamped before serializing so the new time is in the written JSON.
        project.ModifiedAt = DateTimeOffset.Now;
        string json = JsonSerializer.Serialize(project, JsonOpts);
        string tempPath = NewTempPath(projectFilePath);
        try
        {
            // The file is written as UTF-8 without a BOM.
            byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(json);
            // WriteThrough plus Flush(flushToDisk: true) gets the bytes onto disk before the
            // rename, so a crash can leave a stray temp file but never a truncated project file.
            using (FileStream fs = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true);
            }
            if (File.Exists(projectFilePath))
            {
                // File.Move without overwrite throws when the destination exists, so an existing
                // project is swapped in with File.Replace.
                File.Replace(tempPath, projectFilePath, destinationBackupFileName: null);
            }
            else
            {
                // The target can appear between the Exists check and the move; the IOException
                // then falls back to a replace.
                try { File.Move(tempPath, projectFilePath); }
                catch (IOException) { File.Replace(tempPath, projectFilePath, destinationBackupFileName: null); }
            }
        }
        catch
        {
            // Cleanup is best effort, and its own errors are swallowed so the original save
            // exception is the one rethrown.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
        // Cleared only after the new file is in place, so a failed save leaves the project dirty.
        project.IsDirty = false;
    }

    // Unique per save so concurrent saves cannot clobber each other's temp file,
    // and so a failed save cannot clobber the original project.
    internal static string NewTempPath(string projectFilePath) =>
        projectFilePath + ".dravilia-tmp." + Guid.NewGuid().ToString("N");

    /// <summary>Converts an absolute file path to project-relative storage form.</summary>
    internal static string ToStoredPath(string projectDir, string absoluteFilePath) =>
        Path.GetRelativePath(projectDir, absoluteFilePath);

    /// <summary>Resolves a project-relative stored path back to an absolute path.</summary>
    internal static string ResolvePath(string projectDir, string storedPath) =>
        Path.GetFullPath(Path.Combine(projectDir, storedPath));
}
