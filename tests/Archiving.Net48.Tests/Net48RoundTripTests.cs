/*
 * Round-trips a generated folder tree through the library under Mono, once without a password and
 * once with one. Each run builds noise, counter and text files plus an empty file and an empty
 * folder, then creates a Balanced archive. It checks the protection flag and that both zstd and
 * brotli blocks appear, then verifies, extracts and compares the tree byte for byte. The protected
 * run writes to the shared CrossDirectory instead of the per-instance root, and Dispose leaves
 * that folder in place.
 */
using Jalrinix.Core;
using Xunit;

namespace Archiving.Net48.Tests;

// The library's net48 build under Mono. The protected run leaves its archive and source in
// CrossDirectory, which tests/Archiving.Tests opens on net10.0 (so these tests run first).
public sealed class Net48RoundTripTests : IDisposable
{
    /// <summary>
    /// CrossTargetTests uses the same literal, so the two must match.
    /// </summary>
    public const string CrossPassword = "pässwörd";
    /// <summary>
    /// A fixed name rather than a random one, so the net10.0 side can find it.
    /// </summary>
    public static readonly string CrossDirectory = Path.Combine(Path.GetTempPath(), "archiving-net48-cross");
    private readonly string root = Path.Combine(Path.GetTempPath(), "archiving-net48-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(CrossPassword)]
    public void NestedFolderRoundTripsWithZstdAndBrotli(string? password)
    {
        // The work folder is cleared first so files left by an earlier run cannot affect the
        // comparison.
        string work = password is null ? root : CrossDirectory;
        if (Directory.Exists(work)) Directory.Delete(work, true);
        string tree = Path.Combine(work, "source");
        Directory.CreateDirectory(Path.Combine(tree, "a", "b"));
        Directory.CreateDirectory(Path.Combine(tree, "empty"));
        File.WriteAllBytes(Path.Combine(tree, "zero.txt"), []);
        // 1.5 MB of seeded random bytes: the same every run, and practically incompressible.
        var noise = new byte[1_500_000];
        new Random(1).NextBytes(noise);
        File.WriteAllBytes(Path.Combine(tree, "a", "b", "noise.bin"), noise);
        // Counters with noise: delta-filtered, they compress best with zstd.
        var numbers = new byte[1_000_000];
        var random = new Random(5);
        // The value at slot i is i*1000 plus 0–999, e.g. i=3 gives 3000–3999. 250,000 rising
        // 4-byte values fill the megabyte.
        for (int i = 0; i < numbers.Length / 4; i++) BitConverter.GetBytes((uint)(i * 1000 + random.Next(1000))).CopyTo(numbers, i * 4);
        File.WriteAllBytes(Path.Combine(tree, "a", "numbers.bin"), numbers);
        // 200,000 lines cycling through 977 distinct texts, so the file is highly repetitive.
        File.WriteAllText(Path.Combine(tree, "a", "text.txt"), string.Concat(Enumerable.Range(0, 200_000).Select(i => $"line {i % 977}\n")));
        string archive = Path.Combine(work, "archive.ace");

        ArchiveOps.Create(archive, [tree], CompressionProfile.Balanced, null, password);

        // Only the run with a password reports a protected archive.
        Assert.Equal(password != null, ArchiveOps.IsProtectedArchive(archive));
        using (var reader = ArchiveOps.OpenArchive(archive, password))
        {
            // zstd loads from the output folder under Mono; text goes to Brotli.
            Assert.Contains(reader.Manifest.Blocks, block => block.Codec == "zstd");
            Assert.Contains(reader.Manifest.Blocks, block => block.Codec == "brotli");
            reader.Verify();
            reader.ExtractAll(Path.Combine(work, "out"));
        }
        AssertSameTree(tree, Path.Combine(work, "out", "source"));
        if (password != null)
            Assert.Throws<ArchiveIntegrityException>(() => ArchiveOps.OpenArchive(archive, "wrong").Dispose());
    }

    public static void AssertSameTree(string expected, string actual)
    {
        // Lists files and folders relative to the root, sorted ordinally, so empty folders and
        // zero.txt are compared too.
        string[] List(string folder) => Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories)
            .Select(path => path.Substring(folder.Length)).OrderBy(path => path, StringComparer.Ordinal).ToArray();
        Assert.Equal(List(expected), List(actual));
        foreach (var file in Directory.EnumerateFiles(expected, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(actual + file.Substring(expected.Length)));
    }
}
