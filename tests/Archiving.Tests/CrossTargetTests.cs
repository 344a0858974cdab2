using Xunit;

namespace Archiving.Tests;

// The protected archive that tests/Archiving.Net48.Tests writes with the net48 build under Mono
// (run those first), read here by the net10.0 build.
public sealed class CrossTargetTests
{
    [Fact]
    public void ArchiveWrittenOnNet48OpensVerifiesAndExtractsByteForByte()
    {
        var cross = Path.Combine(Path.GetTempPath(), "archiving-net48-cross");
        var output = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using (var reader = ArchiveOps.OpenArchive(Path.Combine(cross, "archive.ace"), "pässwörd"))
            {
                reader.Verify();
                reader.ExtractAll(output);
            }
            WriterTests.AssertSameTree(Path.Combine(cross, "source"), Path.Combine(output, "source"));
        }
        finally
        {
            Directory.Delete(output, true);
        }
    }
}
