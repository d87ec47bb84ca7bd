/*
 * Defines an immutable record of four integer counts, with value-based equality.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TalnoLor;

sealed record RtlFolderImportApplyResult(
    int Added,
    int AlreadyExists,
    int Missing,
    int Rejected);
