/*
 * Declares the SQLite layout of the analysis store as DDL strings and shared text constants. One
 * snapshot row per published analysis owns child rows in five tables keyed by snapshot_id, and
 * current maps each (scope, file_key) pair to one snapshot id. All statements use IF NOT EXISTS,
 * so running Create again on an existing database does nothing for objects that already exist.
 */
namespace TalnoLor.Snapshots;

/// <summary>
/// The on-disk schema of the durable analysis store — a single normalized SQLite
/// database with indexed per-file child rows: a <c>snapshot_file</c> table for files,
/// a <c>diagnostic</c> table indexed by <c>(snapshot_id, path, line, col)</c>,
/// <c>file_document</c>/<c>scope_document</c>/<c>elaborated_instance</c> for
/// structure/semantics/elaboration rows, and a small <c>current</c> pointer table.
/// </summary>
internal static class SnapshotSchema
{
	/// <summary>
	/// No statement in Create stores this number, and IF NOT EXISTS leaves existing tables
	/// unaltered, so a database created with an older layout keeps its columns after Create runs.
	/// </summary>
	public const int Version = 2;

	/// <summary>
	/// These are text values for snapshot.state; the column has no CHECK constraint, so the
	/// database itself accepts any string there.
	/// </summary>
	public const string StatePublishing = "publishing";
	public const string StateCurrent = "current";
	public const string StateSuperseded = "superseded";

	/// <summary>
	/// Values for file_document.kind; because its primary key is (snapshot_id, path, kind), a
	/// snapshot holds at most one structure row and one semantics row per path.
	/// </summary>
	public const string DocumentStructure = "structure";
	public const string DocumentSemantics = "semantics";

	/// <summary>Every DDL statement, creating exactly the tables/indexes this schema needs.</summary>
	public static readonly string[] Create =
	[
		"CREATE TABLE IF NOT EXISTS snapshot ("
		+ "  id INTEGER PRIMARY KEY AUTOINCREMENT,"
		+ "  scope TEXT NOT NULL,"
		+ "  file_key TEXT NOT NULL DEFAULT '',"
		+ "  state TEXT NOT NULL,"
		+ "  created_utc TEXT NOT NULL,"
		+ "  app_version TEXT NOT NULL,"
		+ "  engine_compat TEXT NOT NULL,"
		+ "  identity_hash TEXT NOT NULL,"
		+ "  identity_json TEXT NOT NULL,"
		+ "  hierarchy_stamp INTEGER NOT NULL,"
		+ "  analysis_version INTEGER NOT NULL,"
		+ "  diagnostic_count INTEGER NOT NULL DEFAULT 0,"
		+ "  file_count INTEGER NOT NULL DEFAULT 0,"
		+ "  analyzed_files INTEGER NOT NULL DEFAULT 0,"
		+ "  expected_files INTEGER NOT NULL DEFAULT 0)",

		"CREATE TABLE IF NOT EXISTS snapshot_file ("
		+ "  snapshot_id INTEGER NOT NULL, path TEXT NOT NULL, fingerprint TEXT NOT NULL, language TEXT NOT NULL,"
		+ "  PRIMARY KEY (snapshot_id, path))",

		"CREATE TABLE IF NOT EXISTS diagnostic ("
		+ "  snapshot_id INTEGER NOT NULL, ord INTEGER NOT NULL, severity INTEGER NOT NULL,"
		+ "  path TEXT NOT NULL, line INTEGER NOT NULL, col INTEGER NOT NULL, rule_id TEXT, json TEXT NOT NULL,"
		+ "  PRIMARY KEY (snapshot_id, ord))",
		"CREATE INDEX IF NOT EXISTS diagnostic_by_path ON diagnostic (snapshot_id, path, line, col)",

		"CREATE TABLE IF NOT EXISTS file_document ("
		+ "  snapshot_id INTEGER NOT NULL, path TEXT NOT NULL, kind TEXT NOT NULL, json BLOB NOT NULL,"
		+ "  PRIMARY KEY (snapshot_id, path, kind))",

		"CREATE TABLE IF NOT EXISTS scope_document ("
		+ "  snapshot_id INTEGER NOT NULL, definition_key TEXT NOT NULL, json BLOB NOT NULL,"
		+ "  PRIMARY KEY (snapshot_id, definition_key))",

		"CREATE TABLE IF NOT EXISTS elaborated_instance ("
		+ "  snapshot_id INTEGER NOT NULL, ord INTEGER NOT NULL, instance_path TEXT NOT NULL, json TEXT NOT NULL,"
		+ "  PRIMARY KEY (snapshot_id, ord))",
		"CREATE INDEX IF NOT EXISTS elaborated_by_path ON elaborated_instance (snapshot_id, instance_path)",

		"CREATE TABLE IF NOT EXISTS current ("
		+ "  scope TEXT NOT NULL, file_key TEXT NOT NULL DEFAULT '', snapshot_id INTEGER NOT NULL,"
		+ "  PRIMARY KEY (scope, file_key))",
	];

	/// <summary>
	/// Lists the five child tables whose rows belong to a single snapshot through snapshot_id;
	/// current also holds a snapshot_id but is left out, as are the snapshot rows themselves.
	/// </summary>
	public static readonly string[] RowTables =
	[
		"snapshot_file", "diagnostic", "file_document", "scope_document", "elaborated_instance"
	];
}
