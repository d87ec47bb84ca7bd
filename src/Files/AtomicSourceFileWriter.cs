/*
 * Save drives the whole path. Encode produces the bytes, including any byte order mark. The
 * injected IEditorFileSystem (RealEditorFileSystem by default) writes, replaces or moves the
 * files, and TryDelete clears leftover temp and backup files. The local stage is advanced just
 * before each step, so the stage reported with a caught exception is the step that threw.
 */
using System.Text;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Files;

/// <summary>
/// Saves text safely: encoded strictly in the document's encoding, written and flushed to a temporary
/// file beside the destination, then swapped in; a failure at any step leaves the destination untouched
/// and names the step.
/// </summary>
internal sealed class AtomicSourceFileWriter : ISourceFileWriter
{
    private readonly IEditorFileSystem _fs;

    public AtomicSourceFileWriter(IEditorFileSystem? fileSystem = null) => _fs = fileSystem ?? new RealEditorFileSystem();

    public SourceSaveResult Save(string destinationPath, string text, SourceTextEncoding encoding)
    {
        // The "N" format gives 32 hex digits without hyphens, so each save gets a fresh temp name
        // in the destination's own directory.
        string temp = destinationPath + ".tmp." + Guid.NewGuid().ToString("N");
        var stage = SourceSaveStage.Encode;
        try
        {
            byte[] bytes = Encode(text, encoding.Kind);
            stage = SourceSaveStage.Write;
            _fs.WriteAllBytesWithFlush(temp, bytes);
            if (_fs.FileExists(destinationPath))
            {
                stage = SourceSaveStage.Replace;
                string backup = destinationPath + ".bak." + Guid.NewGuid().ToString("N");
                // Replace needs a backup name. The backup is deleted right after, and a failed
                // delete is ignored.
                _fs.Replace(temp, destinationPath, backup);
                TryDelete(backup);
            }
            else
            {
                stage = SourceSaveStage.Move;
                _fs.Move(temp, destinationPath);
            }
            return SourceSaveResult.Success(_fs.GetStamp(destinationPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EncoderFallbackException
                                       or ArgumentException or NotSupportedException)
        {
            // The temp file is removed whatever stage failed; after an Encode failure it was never
            // created, and TryDelete finds nothing.
            TryDelete(temp);
            return SourceSaveResult.Failure(ex, stage);
        }
    }

    private static byte[] Encode(string text, HdlSourceEncodingKind kind)
    {
        // The last true argument makes an unencodable character, such as a lone surrogate, throw
        // EncoderFallbackException instead of being replaced; Save then reports the Encode stage.
        // Any other kind gets UTF-8 without a BOM.
        Encoding encoding = kind switch
        {
            HdlSourceEncodingKind.Utf16Le => new UnicodeEncoding(false, true, true),
            HdlSourceEncodingKind.Utf16Be => new UnicodeEncoding(true, true, true),
            HdlSourceEncodingKind.Utf32Le => new UTF32Encoding(false, true, true),
            HdlSourceEncodingKind.Utf32Be => new UTF32Encoding(true, true, true),
            HdlSourceEncodingKind.Utf8Bom => new UTF8Encoding(true, true),
            _ => new UTF8Encoding(false, true),
        };
        byte[] preamble = encoding.GetPreamble();
        byte[] body = encoding.GetBytes(text);
        // GetBytes does not include the preamble, so it is prepended here. For BOM-less UTF-8 the
        // preamble is empty and the body is returned as is.
        return preamble.Length == 0 ? body : [.. preamble, .. body];
    }

    private void TryDelete(string path)
    {
        try { if (_fs.FileExists(path)) _fs.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
