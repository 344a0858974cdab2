/*
 * Mutable data classes describe an archive: a manifest with a version, a profile, entries for
 * files and directories, and block descriptors that entries refer to by integer. Every string and
 * list property starts non-null.
 */
namespace Jalrinix.Core;

public sealed class ArchiveManifest
{
    public int Version { get; set; } = 1;
    public string Profile { get; set; } = JalrinixProfiles.JalrinixMax;
    public List<ArchiveEntry> Entries { get; set; } = [];
    public List<BlockDescriptor> Blocks { get; set; } = [];
}

public sealed class ArchiveEntry
{
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Length { get; set; }
    public string Sha256 { get; set; } = "";
    public List<int> Blocks { get; set; } = [];
    public int BlockOffset { get; set; }
}

public sealed class BlockDescriptor
{
    public string Codec { get; set; } = JalrinixSupportCodecs.Store;
    public string Transform { get; set; } = JalrinixBlockTransforms.Direct;
    public long Offset { get; set; }
    public int StoredLength { get; set; }
    public int OriginalLength { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Starts at -1, unlike the other numeric fields, which start at zero.
    /// </summary>
    public int BaseBlock { get; set; } = -1;
    public int BaseShift { get; set; }
}
