/*
 * Holds where an entry points in source and formats it as short, full-path and spoken text.
 */
namespace TalnoLor.ConsoleModel
{
    // Navigable source location. Line/column are one-based; 0 = unknown.
    internal sealed record ConsoleSourceLocation(string FilePath, int Line,
        int Column = 0, int EndLine = 0, int EndColumn = 0)
    {
        /// <summary>
        /// Needs a path and a known line; the column may be 0.
        /// </summary>
        public bool IsNavigable => FilePath.Length > 0 && Line > 0;

        public string FileName
        {
            get
            {
                if (FilePath.Length == 0) return "";
                // If GetFileName rejects the path, the full path is shown.
                try { return System.IO.Path.GetFileName(FilePath); }
                catch (System.ArgumentException) { return FilePath; }
            }
        }

        /// <summary>
        /// The column appears only when known, e.g. "Main.cs:12:5" or "Main.cs:12".
        /// </summary>
        public string DisplayText => Column > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{FileName}:{Line}:{Column}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{FileName}:{Line}");

        public string CopyText => Column > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{FilePath}:{Line}:{Column}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{FilePath}:{Line}");

        /// <summary>
        /// Uses "file" when the path is empty.
        /// </summary>
        public string AccessibleName => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{(FileName.Length > 0 ? FileName : "file")}, line {Line}");
    }
}
