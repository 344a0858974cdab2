/*
 * Tests that build sample trees under a fresh temporary root, archive them through ArchiveOps, and
 * check the counts, listing, verification and byte-for-byte extraction. They also check that
 * damaged, truncated, locked and cancelled archives are refused. xUnit makes a new instance for
 * each test, so every test gets its own Root, and Dispose deletes that root recursively. MakeTree
 * supplies the input and AssertSameTree compares the extracted output with it.
 */
using Jalrinix.Core;
using Xunit;

namespace Archiving.Tests;

public sealed class WriterTests : IDisposable
{
    /// <summary>
    /// Every test writes only under this directory, so counting the top-level files in Root shows
    /// whether anything was left behind.
    /// </summary>
    internal readonly string Root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(Root, true);

    // A tree with nested and empty folders, an empty file, equal files, a near copy and a few MiB of text.
    internal string MakeTree(string name)
    {
        var tree = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.Combine(tree, "a", "b"));
        Directory.CreateDirectory(Path.Combine(tree, "empty"));
        File.WriteAllBytes(Path.Combine(tree, "zero.txt"), []);
        // Seed 1 makes the noise the same on every run. one.bin and two.bin get identical bytes.
        // near.bin is then written after one bit at offset 1000 is flipped and byte 7 is inserted
        // at offset 290,000, so it is 300,001 bytes long.
        var noise = new byte[300_000];
        new Random(1).NextBytes(noise);
        File.WriteAllBytes(Path.Combine(tree, "a", "one.bin"), noise);
        File.WriteAllBytes(Path.Combine(tree, "a", "b", "two.bin"), noise);
        noise[1000] ^= 1;
        File.WriteAllBytes(Path.Combine(tree, "a", "near.bin"), [.. noise.AsSpan(0, 290_000), 7, .. noise.AsSpan(290_000)]);
        File.WriteAllText(Path.Combine(tree, "small.txt"), "hello");
        File.WriteAllText(Path.Combine(tree, "a", "small.txt"), "hello");
        File.WriteAllText(Path.Combine(tree, "text.txt"), string.Concat(Enumerable.Range(0, 300_000).Select(i => $"line {i % 977}\n")));
        return tree;
    }

    internal static void AssertSameTree(string expected, string actual)
    {
        // Paths are made relative and sorted, so enumeration order does not matter. Directory
        // entries are included, which means an empty folder missing from the output fails the
        // test.
        string[] List(string root) => [.. Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path)).Order()];
        Assert.Equal(List(expected), List(actual));
        foreach (var file in Directory.EnumerateFiles(expected, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(actual, Path.GetRelativePath(expected, file))));
    }

    [Theory]
    [InlineData(CompressionProfile.Fast, null)]
    [InlineData(CompressionProfile.Balanced, null)]
    [InlineData(CompressionProfile.Small, "secret")]
    public void CreatedArchiveListsVerifiesAndExtractsByteForByte(CompressionProfile profile, string? password)
    {
        var tree = MakeTree("in");
        var archive = Path.Combine(Root, "x.ace");
        var stats = ArchiveOps.Create(archive, [tree], profile, null, password);

        // There are seven files. The four directories must include the tree root "in", because
        // MakeTree makes only a, a/b and empty below it.
        Assert.Equal((7, 4), (stats.Files, stats.Directories));
        // 300,005 is the 300,000 bytes of two.bin, equal to one.bin, plus the five bytes of the
        // second "hello".
        Assert.True(stats.ReusedBytes >= 300_005);
        Assert.Equal(password != null, ArchiveOps.IsProtectedArchive(archive));
        Assert.Equal(new FileInfo(archive).Length, stats.ArchiveBytes);
        using var reader = ArchiveOps.OpenArchive(archive, password);
        Assert.Contains(reader.Manifest.Blocks, block => block.BaseBlock >= 0);
        Assert.Contains("in/a/b/two.bin", reader.Manifest.Entries.Select(entry => entry.Path));
        reader.Verify();
        reader.ExtractAll(Path.Combine(Root, "out"));
        AssertSameTree(tree, Path.Combine(Root, "out", "in"));
        // GetFiles is not recursive, so x.ace must be the only file at the top of Root, with no
        // temporary file beside it.
        Assert.Single(Directory.GetFiles(Root));
    }

    [Fact]
    public void ReaderRefusesDamagedTruncatedOversizedAndWronglyUnlockedArchives()
    {
        var tree = MakeTree("in");
        var plain = Path.Combine(Root, "plain.ace");
        var locked = Path.Combine(Root, "locked.ace");
        ArchiveOps.Create(plain, [tree], CompressionProfile.Fast);
        ArchiveOps.Create(locked, [tree], CompressionProfile.Fast, password: "secret");

        using (var reader = ArchiveOps.OpenArchive(plain))
            Assert.Throws<InvalidDataException>(() => reader.ExtractAll(Path.Combine(Root, "big"), 1000));
        // Create throws rather than overwrite an archive that already exists.
        Assert.Throws<IOException>(() => ArchiveOps.Create(plain, [tree], CompressionProfile.Fast));
        Assert.Throws<PasswordRequiredException>(() => ArchiveOps.OpenArchive(locked));
        Assert.Throws<ArchiveIntegrityException>(() => ArchiveOps.OpenArchive(locked, "wrong"));

        var bytes = File.ReadAllBytes(plain);
        // Flipping one bit leaves the archive openable, but Verify must then reject it. Dropping
        // the last byte of the damaged copy makes the open itself fail.
        bytes[100] ^= 0x40;
        File.WriteAllBytes(plain, bytes);
        using (var reader = ArchiveOps.OpenArchive(plain))
            Assert.Throws<InvalidDataException>(() => reader.Verify());
        File.WriteAllBytes(plain, bytes[..^1]);
        Assert.Throws<InvalidDataException>(() => ArchiveOps.OpenArchive(plain));

        // A cancelled run leaves no archive and no temporary file behind.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            ArchiveOps.Create(Path.Combine(Root, "c.ace"), [tree], CompressionProfile.Fast, cancellationToken: new CancellationToken(true)));
        // The two files are plain.ace and locked.ace, so the cancelled run created no archive and
        // no temporary file.
        Assert.Equal(2, Directory.GetFiles(Root).Length);
    }

    [Fact]
    public void DeltaFilterRefusesToEncodeWhatItsDecoderWouldRefuse()
    {
        // The input is one byte over 1 MiB. Decode reports it as bad data, and Encode rejects it
        // as an argument.
        var input = new byte[(1 << 20) + 1];
        Assert.Throws<InvalidDataException>(() => DeltaFilterCodec.Decode(input, "fp-sub-4-1-0"));
        Assert.Throws<ArgumentOutOfRangeException>(() => DeltaFilterCodec.Encode(input, "fp-sub-4-1-0"));
    }

    [Fact]
    public void LargeFileTakesTheNativeStreamPathAndRoundTrips()
    {
        // If the native library is missing, the test fails and shows the reason as its message.
        Assert.True(ZstdNative.IsAvailable, ZstdNative.UnavailableReason);
        var data = new byte[StreamCompression.LargeFileThreshold + 12345];
        // The value i % 251 is multiplied by a factor that grows every 4,000,000 bytes, and the
        // cast wraps modulo 256. For example, i = 4,000,000 gives 64 × 2 = 128.
        for (var i = 0; i < data.Length; i++) data[i] = (byte)(i % 251 * (i / 4_000_000 + 1));
        var file = Path.Combine(Root, "big.bin");
        File.WriteAllBytes(file, data);
        var archive = Path.Combine(Root, "x.ace");
        ArchiveOps.Create(archive, [file], CompressionProfile.Fast);

        using var reader = ArchiveOps.OpenArchive(archive);
        Assert.Equal(["zstd-large", "zstd-prefix", "zstd-large"], reader.Manifest.Blocks.Select(block => block.Codec));
        reader.ExtractAll(Path.Combine(Root, "out"));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Root, "out", "big.bin")));
    }
}
