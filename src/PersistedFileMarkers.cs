using System.Collections.Generic;

namespace TalnoLor
{
    /// <summary>The saved line markers of one file, kept in the settings across sessions.</summary>
    internal sealed class PersistedFileMarkers
    {
        public string NormalizedPath { get; set; } = "";
        public string DisplayPath { get; set; } = "";
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Markers start as an empty list, so a fresh entry never holds null.
        /// </summary>
        public List<PersistedLineMarker> Markers { get; set; } = new();
    }
}
