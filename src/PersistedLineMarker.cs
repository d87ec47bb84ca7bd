namespace TalnoLor
{
    /// <summary>One saved line marker: its line and the text around it, used to find it again after the file changed.</summary>
    internal sealed class PersistedLineMarker
    {
        public int Line { get; set; }
        /// <summary>
        /// The three texts start as empty strings, never null by default.
        /// </summary>
        public string LineText { get; set; } = "";
        public string PreviousLineText { get; set; } = "";
        public string NextLineText { get; set; } = "";
    }
}
