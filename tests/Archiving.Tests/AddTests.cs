/*
 * Tests adding files to an existing archive, using a WriterTests instance for the temp root and
 * its sample tree. Put writes a new file under root/new and returns its path for ArchiveOps.Add.
 * The first test adds to the root and into a nested folder of a protected archive, then checks the
 * whole extracted result. The second test checks that refused adds leave the archive bytes
 * unchanged, and that overwrite replaces entries, including replacing a folder with a file.
 */
using Jalrinix.Core;
using Xunit;

namespace Archiving.Tests;

public sealed class AddTests : IDisposable
{
    /// <summary>
    /// Disposed together with this instance.
    /// </summary>
    private readonly WriterTests writer = new();

    public void Dispose() => writer.Dispose();

    private string Put(string relative, string text)
    {
        var path = Path.Combine(writer.Root, "new", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void AddedFilesJoinTheOldOnesInRootAndFolderAndStayProtected()
    {
        var tree = writer.MakeTree("in");
        var archive = Path.Combine(writer.Root, "x.ace");
        ArchiveOps.Create(archive, [tree], CompressionProfile.Balanced, null, "secret");
        var top = Put("top.txt", "top");
        Put("docs/deep/d.txt", "deep");

        ArchiveOps.Add(archive, [top], "", false, null, "secret", default);
        // The target "in/a" is a folder inside the archive; the docs folder lands there with its
        // subfolders.
        var stats = ArchiveOps.Add(archive, [Path.Combine(writer.Root, "new", "docs")], "in/a", false, null, "secret", default);

        Assert.Equal((9, 6), (stats.Files, stats.Directories));
        // Adding with the password keeps the archive protected.
        Assert.True(ArchiveOps.IsProtectedArchive(archive));
        using var reader = ArchiveOps.OpenArchive(archive, "secret");
        reader.Verify();
        var output = Path.Combine(writer.Root, "out");
        reader.ExtractAll(output);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(output, "in", "a", "docs", "deep", "d.txt")));
        Assert.Equal("top", File.ReadAllText(Path.Combine(output, "top.txt")));
        // Removing the added folder must leave exactly the original tree under "in".
        Directory.Delete(Path.Combine(output, "in", "a", "docs"), true);
        WriterTests.AssertSameTree(tree, Path.Combine(output, "in"));
    }

    [Fact]
    public void PlanRefusesClashesAndMissingFoldersAndOverwriteReplaces()
    {
        var tree = writer.MakeTree("in");
        var archive = Path.Combine(writer.Root, "x.ace");
        ArchiveOps.Create(archive, [tree], CompressionProfile.Fast);
        // The bytes are kept to show that the three refused adds leave the file unchanged.
        var original = File.ReadAllBytes(archive);
        var upper = Put("SMALL.TXT", "HELLO");

        // A name differing only in case clashes; a missing or file target is no folder.
        Assert.Throws<IOException>(() => ArchiveOps.Add(archive, [upper], "in", false, null, null, default));
        Assert.Throws<DirectoryNotFoundException>(() => ArchiveOps.Add(archive, [upper], "in/zero.txt", false, null, null, default));
        Assert.Throws<DirectoryNotFoundException>(() => ArchiveOps.Add(archive, [upper], "nope", false, null, null, default));
        Assert.Equal(original, File.ReadAllBytes(archive));

        // The file "b" replaces the folder in/a/b; with one.bin replaced too, near.bin loses its delta base.
        ArchiveOps.Add(archive, [Put("b", "file b"), Put("one.bin", "new")], "IN/A", true, null, null, default);
        // With overwrite, SMALL.TXT replaces small.txt, which differs only in case, and the entry
        // keeps its lowercase name, as the extract below shows.
        ArchiveOps.Add(archive, [upper], "in", true, null, null, default);

        using var reader = ArchiveOps.OpenArchive(archive);
        var manifest = reader.Manifest;
        // A BaseBlock of -1 on each of near.bin's blocks means none of them refers to a delta base
        // any more.
        Assert.All(manifest.Entries.Single(entry => entry.Path == "in/a/near.bin").Blocks, index => Assert.Equal(-1, manifest.Blocks[index].BaseBlock));
        var output = Path.Combine(writer.Root, "out");
        reader.ExtractAll(output);
        Assert.Equal("file b", File.ReadAllText(Path.Combine(output, "in", "a", "b")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(output, "in", "a", "one.bin")));
        Assert.Equal("HELLO", File.ReadAllText(Path.Combine(output, "in", "small.txt")));
        // near.bin still extracts to its original bytes after losing its base.
        Assert.Equal(File.ReadAllBytes(Path.Combine(tree, "a", "near.bin")), File.ReadAllBytes(Path.Combine(output, "in", "a", "near.bin")));
        // Only x.ace is left as a file at the root, so the adds leave no temporary file beside the
        // archive.
        Assert.Single(Directory.GetFiles(writer.Root));
    }
}
