namespace TalnoLor.Files.Binary;

using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Checks whether a file can be written in place.
/// </summary>
internal static class HexWriteAccess
{
    /// <summary>
    /// A plain write probe at the file's own path: null when the file can be written, otherwise why not.
    /// </summary>
    public static string? Probe(string path)
    {
        try
        {
            // Existence and the read-only attribute are checked first, so they get specific
            // messages before any open is tried.
            var info = new FileInfo(path);
            if (!info.Exists)
                return "The file no longer exists.";
            if (info.IsReadOnly)
                return "The file is marked read-only.";

            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The handle is only opened and then released by the using statement; nothing is
            // written. The broad sharing lets the probe succeed while other handles hold the file
            // open.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "You do not have permission to write this file.";
        }
        catch (IOException exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // These types derive from IOException, so this clause must stay ahead of the general
            // one.
            return "The file no longer exists.";
        }
        catch (IOException)
        {
            // Other I/O failures are left for the save itself to decide.
            return null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            // Raised for malformed or unsupported path forms.
            return "The file cannot be written at this location.";
        }
    }
}
