using TalnoLor.Files.Binary;

namespace TalnoLor.Tests;

public class HexTests
{
    [Fact]
    public void ChecksumsOfAFileMatchTheKnownCrc32AndSha256()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("rtl-hex").FullName, "data.bin");
        File.WriteAllText(path, "123456789");

        var sums = FileChecksumCalculator.Compute(new BinaryFileByteSource(path), chunkSize: 4);

        Assert.Equal(9, sums.Length);
        Assert.Equal("CBF43926", sums.Crc32Text);
        Assert.Equal("15E2B0D3C33891EBB0F1EF609EC419420C20E320CE94C65FBC8C3312448EB225", sums.Sha256);
    }
}
