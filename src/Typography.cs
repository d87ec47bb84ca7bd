using System.Windows.Media;
namespace TalnoLor;

/// <summary>The font sizes and the code font the code builds its text with.</summary>
internal static class Typography
{
    internal const double Caption = 10;
    internal const double Label = 11;
    internal const double Body = 12;
    internal const double BodyLarge = 14;

    internal static readonly FontFamily CodeFont = new("Consolas, Courier New");
}
