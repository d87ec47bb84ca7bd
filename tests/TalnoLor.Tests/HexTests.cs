/*
 * Exercises the binary viewer pieces against temporary files: checksums read in small chunks,
 * offset and pattern parsing, bounded searches in both directions, the value inspector, copy
 * formats, and an undoable edit saved through the atomic writer. Every test writes its bytes into
 * a fresh temporary subdirectory, so paths and file counts never collide between tests.
 */
using TalnoLor.Files;
using TalnoLor.Files.Binary;

namespace TalnoLor.Tests;

public class HexTests
{
    /// <summary>
    /// Each call makes a new subdirectory, and the save test counts the files in it, so it must
    /// hold only this one file.
    /// </summary>
    private static string WriteFile(byte[] bytes)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("rtl-hex").FullName, "data.bin");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void ChecksumsOfAFileMatchTheKnownCrc32AndSha256()
    {
        string path = WriteFile("123456789"u8.ToArray());

        // A chunk size of 4 splits the nine bytes into reads of 4, 4 and 1, so both sums must
        // carry their state across a short final chunk.
        var sums = FileChecksumCalculator.Compute(new BinaryFileByteSource(path), chunkSize: 4);

        Assert.Equal(9, sums.Length);
        Assert.Equal("CBF43926", sums.Crc32Text);
        Assert.Equal("15E2B0D3C33891EBB0F1EF609EC419420C20E320CE94C65FBC8C3312448EB225", sums.Sha256);
    }

    [Fact]
    public void OffsetsParseAndPatternsAreFoundForwardBackwardAndAll()
    {
        Assert.True(HexOffsetParser.TryParse("0x1F", 64, out long offset, out _));
        Assert.Equal(31, offset);
        Assert.False(HexOffsetParser.TryParse("40h", 64, out _, out _)); // past the end

        Assert.True(HexSearchPattern.TryParse("de ad,0xBEEF", HexSearchMode.Hex, out byte[] pattern, out _));
        Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, pattern);
        // Three digits cannot form whole bytes, so parsing fails with an error naming the
        // two-digit rule.
        Assert.False(HexSearchPattern.TryParse("ABC", HexSearchMode.Hex, out _, out string error));
        Assert.Contains("two hex digits", error);

        var bytes = new byte[100];
        pattern.CopyTo(bytes, 10);
        pattern.CopyTo(bytes, 96);
        using var reader = new BinaryFileRangeReader(WriteFile(bytes));
        Assert.Equal(10, BinaryPatternSearch.FindNext(reader, pattern, 0, reader.Length));
        Assert.Equal(96, BinaryPatternSearch.FindNext(reader, pattern, 11, reader.Length));
        Assert.Equal(-1, BinaryPatternSearch.FindNext(reader, pattern, 11, 99)); // would end past the bound
        Assert.Equal(10, BinaryPatternSearch.FindPrevious(reader, pattern, 96, 0));
        // The last argument caps the number of hits: with a cap of 10 both offsets come back,
        // while a cap of 1 is exceeded by the second match and the result is null.
        Assert.Equal(new long[] { 10, 96 }, BinaryPatternSearch.FindAll(reader, pattern, 0, reader.Length, 10));
        Assert.Null(BinaryPatternSearch.FindAll(reader, pattern, 0, reader.Length, 1));
    }

    [Fact]
    public void InspectorReadsBothByteOrdersAndCopyFormatsTheSelection()
    {
        byte[] bytes = { 0x01, 0x02, 0x03, 0x04, 0x41, 0x42 };

        var result = HexInspector.Inspect(bytes, bytes.Length);

        Assert.Equal("01 02 03 04 41 42", result.Hex);
        // Little-endian reads 01 02 as 0x0201 = 513, and big-endian reads the same bytes as 0x0102
        // = 258.
        Assert.Equal("513 (0x0201)", result.UInt16.LittleEndian);
        Assert.Equal("258 (0x0102)", result.UInt16.BigEndian);
        Assert.Equal("67305985 (0x04030201)", result.UInt32.LittleEndian);
        Assert.Null(result.UInt64); // only six bytes: the inspector shows "needs 8 bytes"
        Assert.Equal("....AB", result.Ascii);
        // When the span holds fewer bytes than the count passed, the hex text ends with an
        // ellipsis.
        Assert.Equal("01 02 03 04 ...", HexInspector.Inspect(bytes.AsSpan(0, 4), 10).Hex);

        Assert.Equal("01 02 03 04 41 42", HexCopyFormatter.Format(bytes, HexCopyFormat.Hexadecimal));
        Assert.Equal("010203044142", HexCopyFormatter.Format(bytes, HexCopyFormat.CompactBytes));
        Assert.Equal("....AB", HexCopyFormatter.Format(bytes, HexCopyFormat.DecodedText));
    }

    [Fact]
    public void ByteEditsUndoAndSaveAtomically()
    {
        string path = WriteFile(new byte[] { 0, 1, 2, 3 });
        var document = new HexEditDocument();
        using var source = new BinaryFileRangeReader(path);
        Func<long, byte> original = o => File.ReadAllBytes(path)[o];

        var edit = HexEditDocument.BuildOverwrite("Overwrite", new HexOverlaySource(source, document.Patches.Snapshot()),
            new long[] { 1 }, new byte[] { 0xAA, 0xBB });
        // Overwriting two bytes from offset 1 is accepted, undo brings the document back to
        // unmodified, and redo restores the edit before the save.
        Assert.Equal(HexEditRefusal.None, document.Apply(edit, source.Length, original));
        Assert.NotNull(document.Undo(original));
        Assert.False(document.IsModified);
        Assert.NotNull(document.Redo(original));

        var snapshot = document.Patches.Snapshot();
        // The factory opens its own reader and overlays the snapshot taken after redo, so the
        // written file is the original with 0xAA and 0xBB at offsets 1 and 2.
        var result = new AtomicBinaryFileWriter().Save(path, () =>
        {
            var reader = new BinaryFileRangeReader(path);
            return (new HexOverlaySource(reader, snapshot), reader);
        }, 4);

        Assert.True(result.Succeeded);
        Assert.Equal(new byte[] { 0, 0xAA, 0xBB, 3 }, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!)); // no temporary file left
    }
}
