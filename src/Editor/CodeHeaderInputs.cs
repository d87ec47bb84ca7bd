namespace TalnoLor.Editor
{
    /// <summary>The configured values written into a generated code header.</summary>
    internal sealed record CodeHeaderInputs(string? Company, string? Project, string? Author, int Year);
}
