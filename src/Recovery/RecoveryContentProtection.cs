using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TalnoLor.Recovery;

/// <summary>
/// The snapshot envelope: a magic line followed by the DPAPI blob, base64-wrapped.
/// Magic-prefixed so a snapshot written as plaintext can still be told apart from a protected one.
///
/// Scope note: DPAPI here is CurrentUser-scoped. A protected snapshot may be undecryptable
/// when read under a different account or session infrastructure.
/// </summary>
internal static class RecoveryContentProtection
{
    /// <summary>
    /// Magic and Entropy are part of the stored format. Changing either makes every existing
    /// envelope unreadable: a changed Magic stops IsEnvelope matching, and changed Entropy makes
    /// unprotect fail.
    /// </summary>
    public const string Magic = "RTLSRP1";

    // Application-supplied entropy costs nothing against a same-user attacker (whose DPAPI key
    // can decrypt at will anyway), but it does mean a plain CryptUnprotectData blob from another
    // app under the same user is rejected rather than misread.
    private static readonly byte[] Entropy =
        System.Text.Encoding.ASCII.GetBytes("RTLSRP1.Recovery.Entropy");

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>The app's real protector: Windows DPAPI under the current user.</summary>
    public static readonly IRecoveryContentProtector Dpapi = new DpapiProtector();

    /// <summary>True when the content is a protected envelope rather than legacy plaintext.</summary>
    public static bool IsEnvelope(string content) => content.StartsWith(Magic + "\n", StringComparison.Ordinal);

    /// <summary>
    /// The largest envelope a protector can legitimately produce for a plaintext of
    /// <paramref name="plaintextBytes"/> bytes: a conservative 512-byte DPAPI overhead, the 4/3
    /// base64 expansion, the magic line and a 16-byte pad.
    /// </summary>
    public static long EnvelopeBound(long plaintextBytes)
        => ((plaintextBytes + 512) * 4) / 3 + Magic.Length + 16;

    /// <summary>Seal plaintext into an envelope using <paramref name="protector"/>.</summary>
    public static string Seal(string text, IRecoveryContentProtector protector)
    {
        byte[] plaintext = Utf8NoBom.GetBytes(text);
        byte[] cipher = protector.Protect(plaintext);
        // EnvelopeBound sizes this output. For 100 plaintext bytes it allows (100 + 512) * 4 / 3 +
        // 7 + 16 = 839 characters.
        return Magic + "\n" + Convert.ToBase64String(cipher);
    }

    /// <summary>Reverse <see cref="Seal"/>. Throws <see cref="CryptographicRecoveryException"/> on a wrong key.</summary>
    public static string Open(string envelope, IRecoveryContentProtector protector)
    {
        // Plaintext is rejected here, not passed through, so legacy content has to be routed with
        // IsEnvelope first.
        if (!IsEnvelope(envelope)) throw new FormatException("Not a protected recovery envelope.");
        // This skips the magic and its newline, and Trim tolerates trailing whitespace such as a
        // CRLF. Bad base64 throws FormatException, not CryptographicRecoveryException.
        byte[] cipher = Convert.FromBase64String(envelope.AsSpan(Magic.Length + 1).Trim().ToString());
        byte[] plaintext = protector.Unprotect(cipher);
        return Utf8NoBom.GetString(plaintext);
    }

    private sealed class DpapiProtector : IRecoveryContentProtector
    {
        /// <summary>
        /// With UI forbidden, DPAPI fails instead of prompting, so the call never waits on the
        /// user.
        /// </summary>
        private const uint CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
            ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct,
            uint dwFlags, out DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct,
            uint dwFlags, out DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public byte[] Protect(byte[] plaintext) => Transform(plaintext, encrypt: true);

        public byte[] Unprotect(byte[] ciphertext) => Transform(ciphertext, encrypt: false);

        private static byte[] Transform(byte[] input, bool encrypt)
        {
            // Both arrays are pinned so native code sees fixed addresses. The outer finally frees
            // both handles even when the call throws.
            var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
            var entropyHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
            try
            {
                var inBlob = new DATA_BLOB { cbData = input.Length, pbData = inputHandle.AddrOfPinnedObject() };
                var entropyBlob = new DATA_BLOB { cbData = Entropy.Length, pbData = entropyHandle.AddrOfPinnedObject() };

                bool ok = encrypt
                    ? CryptProtectData(ref inBlob, "Recovery snapshot", ref entropyBlob,
                        IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out DATA_BLOB outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob,
                        IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob);

                if (!ok)
                {
                    // This must be read straight after the P/Invoke (SetLastError = true), before
                    // any other call can overwrite the error.
                    int err = Marshal.GetLastWin32Error();
                    throw new CryptographicRecoveryException(
                        (encrypt ? "CryptProtectData" : "CryptUnprotectData") + " failed with Win32 error " + err + ".");
                }

                // DPAPI allocates the output buffer. It is released with LocalFree even if the
                // copy throws.
                try
                {
                    var bytes = new byte[outBlob.cbData];
                    Marshal.Copy(outBlob.pbData, bytes, 0, outBlob.cbData);
                    return bytes;
                }
                finally
                {
                    if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
                }
            }
            finally
            {
                inputHandle.Free();
                entropyHandle.Free();
            }
        }

        /// <summary>
        /// The sequential layout mirrors the native DATA_BLOB: a 32-bit length followed by a
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }
    }
}

/// <summary>
/// A DPAPI failure, kept distinct from an I/O failure.
/// </summary>
internal sealed class CryptographicRecoveryException : Exception
{
    public CryptographicRecoveryException(string message) : base(message) { }
}
