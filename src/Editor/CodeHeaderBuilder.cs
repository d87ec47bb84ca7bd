using System.Collections.Generic;

namespace TalnoLor.Editor
{
    /// <summary>
    /// Builds the fixed-format code header comment placed at the top of an HDL file: file, company,
    /// project, author, copyright line and an initial version-history row, framed by border lines.
    /// </summary>
    internal static class CodeHeaderBuilder
    {
        /// <summary>
        /// Border lines are 60 '=' characters, well over the 10 that StartsWithHeaderBorder
        /// requires, so a header built here is always recognised as one.
        /// </summary>
        private const string Rule = "============================================================";
        private const string ThinRule = "------------------------------------------------------------";

        /// <summary>
        /// The header block, each line starting with <paramref name="commentPrefix"/> and ending with
        /// <paramref name="newline"/>. An empty setting names the setting to fill in rather than inventing a value.
        /// </summary>
        public static string Build(string fileName, string? company, string? project, string? author,
            int year, string newline, string commentPrefix)
        {
            string companyText = Value(company, "Company name");
            string projectText = Value(project, "Project name");
            string authorText = Value(author, "Author or team name");

            // The author column is padded to 20 characters but never cut, so a longer name pushes
            // "Initial version" to the right.
            var lines = new List<string>
            {
                Rule,
                $"File        : {fileName}",
                $"Company     : {companyText}",
                $"Project     : {projectText}",
                $"Author      : {authorText}",
                $"Created     : {year}",
                "Description : ",
                ThinRule,
                $"Copyright (c) {year} {companyText}. All rights reserved.",
                ThinRule,
                "Version History",
                "Version  Year  Author                Description",
                $"1.0      {year}  {authorText,-20}  Initial version",
                Rule,
            };

            var text = new System.Text.StringBuilder();
            foreach (string line in lines)
            {
                text.Append(commentPrefix);
                // An empty line gets only the prefix. TrimEnd drops trailing spaces, so
                // "Description : " is written as "Description :".
                if (line.Length > 0) text.Append(' ').Append(line.TrimEnd());
                text.Append(newline);
            }
            // A blank line after the closing border separates the header from the first line of
            // the file.
            text.Append(newline);
            return text.ToString();
        }

        /// <summary>
        /// True when the text, after any leading blank lines, begins with a header border line
        /// (<c>//</c> or <c>--</c> followed by a run of <c>=</c>).
        /// </summary>
        public static bool StartsWithHeaderBorder(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int i = 0;
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            // There must be room for the two-character comment marker, so text that is only
            // whitespace returns false.
            if (i + 2 > text.Length) return false;
            string start = text.Substring(i, 2);
            if (start != "//" && start != "--") return false;
            i += 2;
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
            int equals = 0;
            while (i < text.Length && text[i] == '=') { equals++; i++; }
            // At least 10 '=' count as a border. A dashed thin rule or a short run such as
            // "//====" does not.
            return equals >= 10;
        }

        /// <summary>
        /// A blank or whitespace-only setting becomes a placeholder that names the setting. Any
        /// other value is trimmed.
        /// </summary>
        private static string Value(string? configured, string settingName) =>
            string.IsNullOrWhiteSpace(configured)
                ? $"(set \"{settingName}\" in Settings > Code Header)"
                : configured.Trim();
    }
}
