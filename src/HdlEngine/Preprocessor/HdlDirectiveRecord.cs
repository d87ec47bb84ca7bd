/*
 * Value-type record of a name, raw argument text, line, column, file path and disposition;
 * equality compares every field.
 */
namespace TalnoLor.HdlEngine.Preprocessor
{
    internal readonly record struct HdlDirectiveRecord(
        string Name,
        string RawArguments,
        int Line,
        int Column,
        string FilePath,
        HdlDirectiveDisposition Disposition);
}
