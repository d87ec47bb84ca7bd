/*
 * Writes text to a file through a uniquely named hidden temporary file in the same folder, then
 * replaces the target with it; each expected failure becomes a result with a message for the user
 * instead of an exception.
 */
using System.IO;
using System.Text;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Writes an export to disk as UTF-8 without a byte order mark: first to a temporary file beside
/// the target, then moved over it, so a failed write never leaves a half-written file.
/// </summary>
internal static class DiagnosticExportFileWriter
{
    /// <summary>
    /// Succeeded is true only once the move has finished; UserMessage is null exactly then.
    /// </summary>
    internal readonly record struct Result(bool Succeeded, string? UserMessage);

    public static Result Write(string path, string content)
    {
        string? temp = null;
        try
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath) ?? "";
            if (directory.Length == 0 || !Directory.Exists(directory))
                return new Result(false, "The folder to write to does not exist.");

            // The temporary file sits in the target's folder so the move stays on one volume; the
            // GUID keeps concurrent writes from colliding.
            temp = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(temp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temp, fullPath, overwrite: true);
            // Clearing temp tells the finally block there is nothing left to delete.
            temp = null;
            return new Result(true, null);
        }
        catch (UnauthorizedAccessException)
        {
            return new Result(false, "Access to the file was denied: " + Path.GetFileName(path) + ".");
        }
        catch (PathTooLongException)
        {
            return new Result(false, "The file path is too long.");
        }
        catch (IOException ex)
        {
            return new Result(false, "The file could not be written: " + ex.Message);
        }
        catch (ArgumentException)
        {
            return new Result(false, "The file path is not valid.");
        }
        catch (NotSupportedException)
        {
            return new Result(false, "The file path is not valid.");
        }
        finally
        {
            // After a failure before the move, the partial temporary file is removed; delete
            // errors are swallowed so they never replace the result.
            if (temp is not null)
            {
                try { File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
