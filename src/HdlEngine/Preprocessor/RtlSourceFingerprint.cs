using System.Security.Cryptography;
using System.Text;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Content identity of a source text: the SHA-256 of its UTF-8 bytes as 64 lower-case hex digits.</summary>
internal static class RtlSourceFingerprint
{
    /// <summary>
    /// Null hashes the same as empty text. The raw bytes are hashed without normalizing, so
    /// different line endings give different fingerprints.
    /// </summary>
    public static string Compute(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));
}
