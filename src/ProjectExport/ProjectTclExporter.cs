using System.IO;
using System.Text;
using TalnoLor.Project;

namespace TalnoLor.ProjectExport
{
    /// <summary>Writes the project's sources, in project order, as a Tcl script that sets the project folder, the top module and the source list.</summary>
    internal static class ProjectTclExporter
    {
        /// <summary>The default file name for the script of a project.</summary>
        internal static string SuggestedFileName(string? projectName)
        {
            string stem = string.IsNullOrWhiteSpace(projectName) ? "project" : projectName.Trim();
            // Every character invalid in a file name becomes '_', e.g. "a/b" gives
            // "a_b_sources.tcl".
            foreach (char c in Path.GetInvalidFileNameChars()) stem = stem.Replace(c, '_');
            return stem + "_sources.tcl";
        }

        /// <summary>The script: sources inside the project folder are joined onto it, others are given in full.</summary>
        internal static string Build(string? projectName, string? topModuleName, string projectDirectory, IReadOnlyList<string> sources)
        {
            var text = new StringBuilder();
            text.Append("# Source list of the RTLStation project ").Append(projectName ?? "").Append('\n');
            // Forward slashes because Tcl accepts them on every platform, and inside the quotes a
            // backslash would be escaped anyway.
            text.Append("set rtlstation_project_dir ").Append(Quote(Slashes(Path.GetFullPath(projectDirectory)))).Append('\n');
            text.Append("set rtlstation_top ").Append(Quote(topModuleName ?? "")).Append('\n');
            text.Append("set rtlstation_sources [list");
            foreach (string source in sources)
            {
                // Backslash-newline continues the list command, so each source sits on its own
                // line.
                text.Append(" \\\n    ");
                if (ProjectPathPolicy.IsContainedIn(source, projectDirectory))
                {
                    // Sources inside the project folder are joined onto the variable, so moving
                    // the folder needs only the rtlstation_project_dir line changed.
                    string relative = Slashes(Path.GetRelativePath(Path.GetFullPath(projectDirectory), Path.GetFullPath(source)));
                    text.Append("[file join $rtlstation_project_dir ").Append(Quote(relative)).Append(']');
                }
                else
                {
                    text.Append(Quote(Slashes(source)));
                }
            }
            text.Append("\n]\n");
            return text.ToString();
        }

        /// <summary>
        /// Applied before Quote, so converted separators are never escaped as backslashes.
        /// </summary>
        private static string Slashes(string path) => path.Replace('\\', '/');

        /// <summary>A Tcl word in double quotes, with the characters Tcl would substitute escaped.</summary>
        private static string Quote(string value)
        {
            var quoted = new StringBuilder("\"");
            foreach (char c in value)
            {
                // Escaping '$' and the brackets stops Tcl variable and command substitution inside
                // the double quotes.
                if (c is '\\' or '"' or '$' or '[' or ']') quoted.Append('\\');
                quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}
