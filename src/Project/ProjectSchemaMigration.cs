using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.Project;

/// <summary>
/// What <see cref="ProjectSchemaMigration.Apply"/> changed, so the caller can tell the user (or a
/// test) rather than the upgrade happening invisibly.
/// </summary>
/// <param name="FromSchema">The descriptor schema before migration.</param>
/// <param name="ToSchema">The descriptor schema after migration.</param>
/// <param name="IdsAssigned">How many source-file entries had a stable id added.</param>
internal readonly record struct ProjectSchemaMigrationReport(int FromSchema, int ToSchema, int IdsAssigned)
{
    /// <summary>
    /// Both schemas are 0, so AnyChange is false.
    /// </summary>
    internal static ProjectSchemaMigrationReport None { get; } = new(0, 0, 0);

    /// <summary>True when anything actually happened. A loaded project that is already current
    /// reports false and is not re-saved just for the sake of it.</summary>
    public bool AnyChange => FromSchema != ToSchema || IdsAssigned > 0 || MetadataUpgraded;

    /// <summary>True when the metadata schema version was filled in.</summary>
    public bool MetadataUpgraded { get; init; }

    /// <summary>
    /// The outcome of writing the project back to disk, or <c>null</c> if no write was attempted.
    /// </summary>
    public ProjectMutationResult? PersistResult { get; init; }

    /// <summary>A single line suitable for a status bar or log.</summary>
    public string Describe()
    {
        if (FromSchema == ToSchema)
        {
            return $"{IdsAssigned} file id(s) assigned to the project descriptor.";
        }

        return $"Project descriptor upgraded from schema {FromSchema} to " +
               $"{ToSchema}; {IdsAssigned} file id(s) assigned.";
    }
}

/// <summary>
/// Upgrades a <see cref="RtlProject"/> loaded at an older schema to the current one.
///
/// <para>It is deliberately conservative: it only fills in information that can be derived
/// losslessly, it never rewrites a path, a language, an include list or a constraint, and it
/// leaves every key it does not recognise untouched. An entry with no <see cref="RtlProjectFile.Id"/>
/// gets one minted; everything else about it is preserved.</para>
///
/// <para>Callers that want the upgraded value BACK ON DISK call <c>RtlProjectFileStore.Save</c>
/// themselves; this shared layer only reports what changed so the UI can tell the user rather
/// than migrating invisibly.</para>
/// </summary>
internal static class ProjectSchemaMigration
{
    /// <summary>
    /// Brings <paramref name="project"/> up to schema 2 with metadata schema 1.
    /// Idempotent: applying it to an already-current project returns
    /// <see cref="ProjectSchemaMigrationReport.None"/> and changes nothing.
    /// </summary>
    internal static ProjectSchemaMigrationReport Apply(RtlProject project)
    {
        // A null project is reported as unchanged rather than throwing.
        if (project is null)
        {
            return ProjectSchemaMigrationReport.None;
        }

        int from = project.SchemaVersion;
        int assigned = 0;

        // Every entry gets a stable id. Duplicate ids are resolved by minting a fresh one for the
        // later occurrence, so two unrelated files never share an id.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (RtlProjectFile file in project.RtlFiles)
        {
            // The first entry in list order keeps a duplicated id and each later one gets a fresh
            // id. Blank ids are also replaced.
            if (string.IsNullOrWhiteSpace(file.Id) || !seen.Add(file.Id))
            {
                file.Id = RtlProjectFileMetadata.NewId();
                // The new id is recorded, so a later entry that already carries the same value is
                // reminted too.
                seen.Add(file.Id);
                assigned++;
            }
        }

        // Only raises the version. A version above 2 is left as it is.
        bool versionTouched = project.SchemaVersion < 2;
        if (versionTouched)
        {
            project.SchemaVersion = 2;
        }

        // The additive metadata block is optional in the schema, so its ABSENCE is not distinguished
        // from "the current version" by SchemaVersion alone.
        bool metadataTouched = project.MetadataSchemaVersion is null;
        if (metadataTouched)
        {
            project.MetadataSchemaVersion = 1;
        }

        // With nothing changed, None is returned, so FromSchema and ToSchema read 0 rather than
        // the project's actual version.
        if (!versionTouched && !metadataTouched && assigned == 0)
        {
            return ProjectSchemaMigrationReport.None;
        }

        // ToSchema is read after the update, so it is at least 2.
        return new ProjectSchemaMigrationReport(from, project.SchemaVersion, assigned) { MetadataUpgraded = metadataTouched };
    }

    /// <summary>True when <paramref name="project"/> is already at the current schema with every
    /// entry carrying a unique id — i.e. <see cref="Apply"/> would be a no-op.</summary>
    internal static bool IsCurrent(RtlProject project)
    {
        // The last test counts distinct ids against the entry count, so equal counts mean no two
        // entries share an id.
        return project.SchemaVersion == 2
            && project.MetadataSchemaVersion == 1
            && project.RtlFiles.All(f => !string.IsNullOrWhiteSpace(f.Id))
            && project.RtlFiles.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() == project.RtlFiles.Count;
    }
}
