using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TalnoLor.Snapshots;

/// <summary>
/// The SQLite file behind <see cref="AnalysisSnapshotRepository"/> (schema in <see cref="SnapshotSchema"/>):
/// one connection in WAL mode; a generation's rows are inserted in one transaction, marked
/// <see cref="SnapshotSchema.StatePublishing"/>, and become current when the pointer moves in that same
/// transaction, which also deletes the generation it replaces. A file that fails its integrity or version
/// check is set aside and replaced by a fresh one.
/// </summary>
internal sealed class SqliteSnapshotStore
{
    private SqliteConnection? _connection;

    public SqliteSnapshotStore(string path) => Path = path;

    /// <summary>The database file.</summary>
    public string Path { get; }

    /// <summary>The bytes the database and its write-ahead log hold on disk.</summary>
    public long RepositoryBytes => SizeOf(Path) + SizeOf(Path + "-wal");

    /// <summary>
    /// Opens the file, creating it and its tables when needed; a file that is not a readable database of
    /// this schema version is renamed to <c>.bad</c> (its path returned in <paramref name="quarantined"/>).
    /// </summary>
    public void OpenOrCreate(out string? quarantined)
    {
        quarantined = null;
        // A second call does nothing and leaves quarantined null.
        if (_connection != null) return;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The write-ahead log and shared-memory files belong to the moved file. They are deleted
        // so they are not applied to the new one. An older .bad file is overwritten.
        if (File.Exists(Path) && !IsUsable())
        {
            quarantined = Path + SnapshotLocation.QuarantinedSuffix;
            File.Move(Path, quarantined, overwrite: true);
            foreach (string sidecar in new[] { Path + "-wal", Path + "-shm" })
                if (File.Exists(sidecar)) File.Delete(sidecar);
        }

        var connection = Connect();
        try
        {
            // journal_mode cannot change inside a transaction, so it is set before one. In WAL
            // mode, synchronous=NORMAL may lose the last commits on power loss but keeps the file
            // consistent.
            Execute(connection, null, "PRAGMA journal_mode=WAL");
            Execute(connection, null, "PRAGMA synchronous=NORMAL");
            // Runs on every open, including existing files. The schema statements and the version
            // stamp commit together.
            using (var tx = connection.BeginTransaction())
            {
                foreach (string ddl in SnapshotSchema.Create)
                    Execute(connection, tx, ddl);
                Execute(connection, tx, $"PRAGMA user_version={SnapshotSchema.Version}");
                tx.Commit();
            }
        }
        catch
        {
            // On failure the connection is closed and _connection stays null, so every later call
            // throws "not open".
            connection.Dispose();
            throw;
        }
        _connection = connection;
    }

    public void Close()
    {
        _connection?.Dispose();
        _connection = null;
    }

    /// <summary>Deletes generations a crashed publication left in the publishing state; returns how many.</summary>
    public int DeleteOrphans()
    {
        var connection = Open();
        using var tx = connection.BeginTransaction();
        // A generation still marked publishing was never made current. All of them go in one
        // transaction.
        var ids = ReadLongs(connection, tx, "SELECT id FROM snapshot WHERE state = $s", ("$s", SnapshotSchema.StatePublishing));
        foreach (long id in ids)
            DeleteSnapshot(connection, tx, id);
        tx.Commit();
        return ids.Count;
    }

    public void Checkpoint() => Execute(Open(), null, "PRAGMA wal_checkpoint(TRUNCATE)");

    public void Vacuum() => Execute(Open(), null, "VACUUM");

    /// <summary>The share of the file's pages that are free, in percent.</summary>
    public int FreelistPages()
    {
        var connection = Open();
        long free = Scalar(connection, null, "PRAGMA freelist_count");
        long total = Scalar(connection, null, "PRAGMA page_count");
        // Integer percent rounded down. An empty file gives 0. For example, 25 free of 200 pages
        // gives 12.
        return total == 0 ? 0 : (int)(free * 100 / total);
    }

    /// <summary>Starts the write transaction of one publication (taking the write lock at once).</summary>
    public SqliteTransaction BeginImmediate() => Open().BeginTransaction(deferred: false);

    public long InsertSnapshot(SqliteTransaction tx, SnapshotScope scope, string fileKey, string appVersion,
        SnapshotIdentity identity, long hierarchyStamp, long analysisVersion, int analyzedFiles, int expectedFiles)
    {
        // A new generation starts as publishing. last_insert_rowid runs in the same command and
        // returns its id.
        using var command = Command(tx,
            "INSERT INTO snapshot (scope, file_key, state, created_utc, app_version, engine_compat, identity_hash, identity_json, " +
            "hierarchy_stamp, analysis_version, analyzed_files, expected_files) VALUES " +
            "($scope, $key, $state, $created, $app, $engine, $hash, $json, $stamp, $version, $analyzed, $expected); " +
            "SELECT last_insert_rowid();",
            ("$scope", scope.ToString()), ("$key", fileKey), ("$state", SnapshotSchema.StatePublishing),
            ("$created", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$app", appVersion),
            ("$engine", identity.EngineCompat), ("$hash", identity.Hash), ("$json", JsonSerializer.Serialize(identity)),
            ("$stamp", hierarchyStamp), ("$version", analysisVersion), ("$analyzed", analyzedFiles), ("$expected", expectedFiles));
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>Records the generation's row counts once its rows are in.</summary>
    public void FinishSnapshot(SqliteTransaction tx, long id, int diagnosticCount, int fileCount) =>
        Execute(tx.Connection!, tx, "UPDATE snapshot SET diagnostic_count = $d, file_count = $f WHERE id = $id",
            ("$d", diagnosticCount), ("$f", fileCount), ("$id", id));

    /// <summary>Makes the generation current for its scope and file, deleting the generation it replaces.</summary>
    public void MakeCurrent(SqliteTransaction tx, long id, SnapshotScope scope, string fileKey)
    {
        var connection = tx.Connection!;
        // Skipping the generation's own id keeps re-pointing from deleting the generation being
        // made current.
        foreach (long previous in ReadLongs(connection, tx, "SELECT snapshot_id FROM current WHERE scope = $scope AND file_key = $key",
                     ("$scope", scope.ToString()), ("$key", fileKey)))
        {
            if (previous != id) DeleteSnapshot(connection, tx, previous);
        }
        Execute(connection, tx, "INSERT OR REPLACE INTO current (scope, file_key, snapshot_id) VALUES ($scope, $key, $id)",
            ("$scope", scope.ToString()), ("$key", fileKey), ("$id", id));
        // The state flips last. ReadCurrent returns only generations in the current state.
        Execute(connection, tx, "UPDATE snapshot SET state = $s WHERE id = $id", ("$s", SnapshotSchema.StateCurrent), ("$id", id));
    }

    /// <summary>Deletes the current generation of a scope and file, and its pointer.</summary>
    public void DeleteCurrentSnapshot(SnapshotScope scope, string fileKey)
    {
        var connection = Open();
        using var tx = connection.BeginTransaction();
        // DeleteSnapshot also removes the pointer row.
        foreach (long id in ReadLongs(connection, tx, "SELECT snapshot_id FROM current WHERE scope = $scope AND file_key = $key",
                     ("$scope", scope.ToString()), ("$key", fileKey)))
            DeleteSnapshot(connection, tx, id);
        tx.Commit();
    }

    /// <summary>Deletes every generation of one file's single-file snapshots.</summary>
    public void DeleteFileSnapshots(string fileKey)
    {
        var connection = Open();
        using var tx = connection.BeginTransaction();
        foreach (long id in ReadLongs(connection, tx, "SELECT id FROM snapshot WHERE scope = $scope AND file_key = $key",
                     ("$scope", SnapshotScope.File.ToString()), ("$key", fileKey)))
            DeleteSnapshot(connection, tx, id);
        tx.Commit();
    }

    public RowInserter FileInserter(SqliteTransaction tx) =>
        new(tx, "INSERT INTO snapshot_file (snapshot_id, path, fingerprint, language) VALUES ($1, $2, $3, $4)", 4);

    public RowInserter DiagnosticInserter(SqliteTransaction tx) =>
        new(tx, "INSERT INTO diagnostic (snapshot_id, ord, severity, path, line, col, rule_id, json) VALUES ($1, $2, $3, $4, $5, $6, $7, $8)", 8);

    public RowInserter DocumentInserter(SqliteTransaction tx) =>
        new(tx, "INSERT OR REPLACE INTO file_document (snapshot_id, path, kind, json) VALUES ($1, $2, $3, $4)", 4);

    public RowInserter ScopeInserter(SqliteTransaction tx) =>
        new(tx, "INSERT OR REPLACE INTO scope_document (snapshot_id, definition_key, json) VALUES ($1, $2, $3)", 3);

    public RowInserter InstanceInserter(SqliteTransaction tx) =>
        new(tx, "INSERT INTO elaborated_instance (snapshot_id, ord, instance_path, json) VALUES ($1, $2, $3, $4)", 4);

    /// <summary>The current generation's header for a scope and file, or null.</summary>
    public SnapshotDescriptor? ReadCurrent(SnapshotScope scope, string fileKey)
    {
        // A pointer to a generation that is not in the current state yields null.
        using var command = Command(Open(), null,
            "SELECT s.id, s.scope, s.file_key, s.created_utc, s.app_version, s.engine_compat, s.identity_hash, s.hierarchy_stamp, " +
            "s.analysis_version, s.diagnostic_count, s.file_count, s.analyzed_files, s.expected_files " +
            "FROM current c JOIN snapshot s ON s.id = c.snapshot_id WHERE c.scope = $scope AND c.file_key = $key AND s.state = $state",
            ("$scope", scope.ToString()), ("$key", fileKey), ("$state", SnapshotSchema.StateCurrent));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new SnapshotDescriptor(
            reader.GetInt64(0), Enum.Parse<SnapshotScope>(reader.GetString(1)), reader.GetString(2),
            DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetInt64(7), reader.GetInt64(8),
            reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11), reader.GetInt32(12));
    }

    public IReadOnlyList<SnapshotFileEntry> ReadFiles(long snapshotId)
    {
        using var command = Command(Open(), null,
            "SELECT path, fingerprint, language FROM snapshot_file WHERE snapshot_id = $id ORDER BY path", ("$id", snapshotId));
        using var reader = command.ExecuteReader();
        var files = new List<SnapshotFileEntry>();
        while (reader.Read())
            files.Add(new SnapshotFileEntry(reader.GetString(0), reader.GetString(1), Enum.Parse<RtlLanguage>(reader.GetString(2))));
        return files;
    }

    public int CountDiagnostics(long snapshotId) =>
        (int)Scalar(Open(), null, "SELECT COUNT(*) FROM diagnostic WHERE snapshot_id = $id", ("$id", snapshotId));

    /// <summary>One page of diagnostic documents in publication order.</summary>
    public List<string> ReadDiagnosticPage(long snapshotId, int offset, int limit) =>
        ReadStrings("SELECT json FROM diagnostic WHERE snapshot_id = $id ORDER BY ord LIMIT $limit OFFSET $offset",
            ("$id", snapshotId), ("$limit", limit), ("$offset", offset));

    public byte[]? ReadDocument(long snapshotId, string path, string kind) =>
        ReadBlob("SELECT json FROM file_document WHERE snapshot_id = $id AND path = $path AND kind = $kind",
            ("$id", snapshotId), ("$path", path), ("$kind", kind));

    public List<string> ReadDocumentPaths(long snapshotId, string kind) =>
        ReadStrings("SELECT path FROM file_document WHERE snapshot_id = $id AND kind = $kind ORDER BY path",
            ("$id", snapshotId), ("$kind", kind));

    public byte[]? ReadScope(long snapshotId, string definitionKey) =>
        ReadBlob("SELECT json FROM scope_document WHERE snapshot_id = $id AND definition_key = $key",
            ("$id", snapshotId), ("$key", definitionKey));

    public int CountScopes(long snapshotId) =>
        (int)Scalar(Open(), null, "SELECT COUNT(*) FROM scope_document WHERE snapshot_id = $id", ("$id", snapshotId));

    public List<string> ReadInstances(long snapshotId) =>
        ReadStrings("SELECT json FROM elaborated_instance WHERE snapshot_id = $id ORDER BY ord", ("$id", snapshotId));

    /// <summary>A prepared insert into one row table, reused for every row of a generation.</summary>
    internal sealed class RowInserter : IDisposable
    {
        private readonly SqliteCommand _command;

        /// <summary>
        /// Parameters are named $1 to $n, and Insert fills them by position.
        /// </summary>
        public RowInserter(SqliteTransaction tx, string sql, int columns)
        {
            _command = tx.Connection!.CreateCommand();
            _command.Transaction = tx;
            _command.CommandText = sql;
            for (int i = 1; i <= columns; i++)
                _command.Parameters.Add(new SqliteParameter("$" + i.ToString(CultureInfo.InvariantCulture), null));
        }

        public void Insert(params object?[] values)
        {
            for (int i = 0; i < values.Length; i++)
                _command.Parameters[i].Value = values[i] ?? DBNull.Value;
            _command.ExecuteNonQuery();
        }

        public void Dispose() => _command.Dispose();
    }

    /// <summary>
    /// Any SqliteException, such as a file that is not a database, counts as unusable.
    /// </summary>
    private bool IsUsable()
    {
        try
        {
            using var connection = Connect();
            using var check = Command(connection, null, "PRAGMA quick_check");
            bool ok = string.Equals(check.ExecuteScalar() as string, "ok", StringComparison.Ordinal);
            return ok && Scalar(connection, null, "PRAGMA user_version") == SnapshotSchema.Version;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private SqliteConnection Connect()
    {
        // With pooling off, disposing closes the file handle. The file can then be renamed right
        // after the check.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    private SqliteConnection Open() =>
        _connection ?? throw new InvalidOperationException("The snapshot store is not open.");

    private static void DeleteSnapshot(SqliteConnection connection, SqliteTransaction tx, long id)
    {
        // Every row table, then the pointer, then the header, all inside the caller's transaction.
        foreach (string table in SnapshotSchema.RowTables)
            Execute(connection, tx, $"DELETE FROM {table} WHERE snapshot_id = $id", ("$id", id));
        Execute(connection, tx, "DELETE FROM current WHERE snapshot_id = $id", ("$id", id));
        Execute(connection, tx, "DELETE FROM snapshot WHERE id = $id", ("$id", id));
    }

    private List<string> ReadStrings(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(Open(), null, sql, parameters);
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read()) values.Add(reader.GetString(0));
        return values;
    }

    private byte[]? ReadBlob(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(Open(), null, sql, parameters);
        // Null when no row matches.
        return command.ExecuteScalar() as byte[];
    }

    private static List<long> ReadLongs(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = Command(connection, tx, sql, parameters);
        using var reader = command.ExecuteReader();
        var values = new List<long>();
        while (reader.Read()) values.Add(reader.GetInt64(0));
        return values;
    }

    private static long Scalar(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = Command(connection, tx, sql, parameters);
        // A null scalar converts to 0.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = Command(connection, tx, sql, parameters);
        command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters) =>
        Command(tx.Connection!, tx, sql, parameters);

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>
    /// A missing file counts as 0 bytes, as with no write-ahead log after a truncating checkpoint.
    /// </summary>
    private static long SizeOf(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;
}
