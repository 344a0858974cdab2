/*
 * Measures how well and how fast a directory tree compresses. It snapshots the tree as sorted
 * relative paths with file lengths and SHA-256 hashes. For every CompressionProfile value and
 * three ZipArchive levels, it builds an archive in a fresh temporary work directory, extracts it
 * and checks the extracted copy against that snapshot. The source is re-verified before each run
 * and at the end, so any change aborts with InvalidDataException. Each run prints a table row;
 * with an output path, results, environment details and a whole-tree hash are written as JSON, and
 * the work directory is removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Text;

namespace ArchiveCli;

internal static class CompressionBenchmark {
  /// <summary>
  /// All input checks happen before anything is written: path must be an existing non-root
  /// directory, and output, if given, must not exist yet and must lie outside the measured tree,
  /// since a report inside it would change the tree being verified.
  /// </summary>
  public static void RunBenchmark(string path, string output) {
    // Trimming the trailing separator lets GetFileName return the last segment, e.g. /data/photos/
    // becomes /data/photos and expectedRoot becomes photos.
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    if (!Directory.Exists(root))
      throw new DirectoryNotFoundException(
        Localizer.Localize(
          StringTable.GetString4() + root,
          StringTable.GetString5() + root
        )
      );

    // A filesystem root equals its own GetPathRoot and has no final segment to serve as the
    // archived top-level name.
    if (Path.GetPathRoot(root) == root)
      throw new ArgumentException(
        Localizer.Localize(StringTable.GetString6(), StringTable.GetString7())
      );
    // Both archive kinds store the tree under this name, so extracted copies are checked at
    // extractionDirectory/expectedRoot.
    var expectedRoot = Path.GetFileName(root);
    // A null output means results are only printed and no JSON report is written.
    var full = output is null ? null : Path.GetFullPath(output);
    
    if (full is not null) {
      if (File.Exists(full) || Directory.Exists(full)) {
        throw new IOException(
          Localizer.Localize(
            StringTable.GetString8() + full,
            StringTable.GetString9() + full
          )
        );
      }

      if (IsInside(root, full)) {
        throw new ArgumentException(
          Localizer.Localize(StringTable.GetString10(), StringTable.GetString11())
        );
      }
    }

    var original = TakeSnapshot(root);
    // Zero for a tree without files, which later makes FractionOfOriginal null instead of dividing
    // by zero.
    var uncompressed = original.Files.Values.Sum(static entry => entry.Length);
    // A fixed prefix plus a GUID; the same prefix is checked by the final cleanup before its
    // recursive delete.
    var workDirectory = Path.Combine(
      Path.GetTempPath(),
      StringTable.GetString12()
        + Guid.NewGuid().ToString(StringTable.GetString13())
    );

    // Archives written under the measured root would alter the tree that Verify compares against.
    if (IsInside(root, workDirectory))
      throw new ArgumentException(
        Localizer.Localize(StringTable.GetString14(), StringTable.GetString15())
      );

    Directory.CreateDirectory(workDirectory);
    var methodResults = new List<BenchmarkResult>();
    try {
      Console.WriteLine(
        Localizer.Localize(
          StringTable.GetString16()
          + root
          + StringTable.GetString17()
          + original.Files.Count
          + StringTable.GetString18()
          + uncompressed.ToString(StringTable.GetString19())
          + StringTable.GetString20(),
          StringTable.GetString16()
          + root
          + StringTable.GetString17()
          + original.Files.Count
          + StringTable.GetString21()
          + uncompressed.ToString(StringTable.GetString19())
          + StringTable.GetString20()
        )
      );

      Console.WriteLine(
        Localizer.Localize(StringTable.GetString22(), StringTable.GetString23())
      );
      Console.WriteLine(
        $"{Localizer.Localize(StringTable.GetString24(), StringTable.GetString25()),-18}"
        + StringTable.GetString26()
        + $"{Localizer.Localize(StringTable.GetString27(), StringTable.GetString28()),14}"
        + StringTable.GetString26()
        + $"{Localizer.Localize(StringTable.GetString29(), StringTable.GetString30()),12}"
        + StringTable.GetString26()
        + $"{Localizer.Localize(StringTable.GetString31(), StringTable.GetString31()),11}"
        + StringTable.GetString26()
        + $"{Localizer.Localize(StringTable.GetString32(), StringTable.GetString33()),11}"
        + StringTable.GetString26()
        + $"{Localizer.Localize(StringTable.GetString34(), StringTable.GetString35()),10}"
      );

      // Each profile gets its own archive file and extraction directory named after it, so runs
      // never overwrite each other.
      foreach (var profile in Enum.GetValues<CompressionProfile>()) {
        var archive = Path.Combine(
          workDirectory,
          $"{StringTable.GetString36()}{profile}{StringTable.GetString37()}"
        );
        var extractionDirectory = Path.Combine(
          workDirectory,
          $"{StringTable.GetString38()}{profile}"
        );

        // Checking the source before timing ensures every run measures the same unchanged tree.
        Verify(original, TakeSnapshot(root));
        var stopwatch = Stopwatch.StartNew();
        ArchiveFacade.Create(
          archive,
          [root],
          profile
        );
        stopwatch.Stop();
        // Captured before Restart, because the same stopwatch is reused to time extraction.
        var compressionMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

        stopwatch.Restart();
        using (var extracted = ArchiveFacade.OpenArchive(archive, null))
          extracted.ExtractAll(
            extractionDirectory,
            long.MaxValue
          );
        stopwatch.Stop();
        // The extracted copy must reproduce exactly the snapshot's directories, paths, lengths and
        // hashes, otherwise the whole benchmark stops.
        Verify(
          original,
          TakeSnapshot(Path.Combine(extractionDirectory, expectedRoot))
        );

        // Example: a 250-byte archive of 1000 uncompressed bytes gives FractionOfOriginal 0.25,
        // shown as 25 after PrintResult multiplies by 100. This line is reached only after Verify
        // returned without throwing.
        var result = new BenchmarkResult(
          $"{StringTable.GetString39()}{profile}",
          new FileInfo(archive).Length,
          uncompressed == 0
            ? null
            : (double) new FileInfo(archive).Length / uncompressed,
          compressionMilliseconds,
          stopwatch.Elapsed.TotalMilliseconds,
          true
        );
        methodResults.Add(result);
        PrintResult(result);
      }

      (string Method, CompressionLevel Level)[]
        zipMethods = [
          (StringTable.GetString40(), CompressionLevel.Fastest),
          (StringTable.GetString41(), CompressionLevel.Optimal),
          (StringTable.GetString42(), CompressionLevel.SmallestSize),
        ];

      // Same verify, time, extract, verify sequence using System.IO.Compression; spaces in the
      // label become hyphens in file and directory names.
      foreach (var (method, level) in zipMethods) {
        var archive = Path.Combine(
          workDirectory,
          method.Replace(' ', '-') + StringTable.GetString43()
        );
        var extractionDirectory = Path.Combine(
          workDirectory,
          StringTable.GetString44() + method.Replace(' ', '-')
        );

        Verify(original, TakeSnapshot(root));
        var stopwatch = Stopwatch.StartNew();
        CreateZip(root, expectedRoot, archive, level, original);
        stopwatch.Stop();
        var compressionMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

        stopwatch.Restart();
        // The expectedRoot prefix on every entry places the tree one level below
        // extractionDirectory.
        ZipFile.ExtractToDirectory(archive, extractionDirectory);
        stopwatch.Stop();
        Verify(
          original,
          TakeSnapshot(Path.Combine(extractionDirectory, expectedRoot))
        );

        var result = new BenchmarkResult(
          method,
          new FileInfo(archive).Length,
          uncompressed == 0
            ? null
            : (double) new FileInfo(archive).Length / uncompressed,
          compressionMilliseconds,
          stopwatch.Elapsed.TotalMilliseconds,
          true
        );
        methodResults.Add(result);
        PrintResult(result);
      }

      // Confirms the tree still matches the snapshot that the report describes.
      Verify(original, TakeSnapshot(root));
      // The anonymous object's property names become JSON keys; Methods holds rows in run order,
      // profiles first, then zip levels.
      var report = new {
        SchemaVersion = 1,
        GeneratedAtUtc = DateTimeOffset.UtcNow,
        MeasuredRoot = root,
        Method = StringTable.GetString45(),
        FileCount = original.Files.Count,
        DirectoryCount = original.Directories.Count,
        UncompressedBytes = uncompressed,
        DirectoryTreeHash = ComputeTreeHash(original),
        Environment = new {
          OS = RuntimeInformation.OSDescription,
          Runtime = RuntimeInformation.FrameworkDescription,
          ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
          ProcessorCount = Environment.ProcessorCount,
        },
        Methodology = new[] {
          StringTable.GetString46(),
          StringTable.GetString47(),
          StringTable.GetString48(),
          StringTable.GetString49(),
          StringTable.GetString50(),
          StringTable.GetString51(),
          StringTable.GetString52(),
        },
        Methods = methodResults,
      };

      if (full is not null) {
        var directory = Path.GetDirectoryName(full);
        Directory.CreateDirectory(directory!);
        // A uniquely named sibling in the report's directory, so the following Move stays in the
        // same folder.
        var temporary = Path.Combine(
          directory!,
          $"{StringTable.GetString53()}{Path.GetFileName(full)}" +
          $"{StringTable.GetString53()}" +
          $"{Guid.NewGuid().ToString(StringTable.GetString13())}"
            + $"{StringTable.GetString54()}"
        );
        try {
          File.WriteAllText(
            temporary,
            JsonSerializer.Serialize(
              report,
              new JsonSerializerOptions {
                WriteIndented = true,
              }
            )
          );
          // Move without overwrite throws if something appeared at full since the earlier check,
          // leaving that file untouched.
          File.Move(temporary, full);
        } finally {
          // After a successful Move the temporary name no longer exists; this only removes a
          // leftover file after a failure.
          if (File.Exists(temporary)) File.Delete(temporary);
        }

        Console.WriteLine(
          StringTable.GetString55() + full
        );
      }

      Console.WriteLine(
        Localizer.Localize(StringTable.GetString56(), StringTable.GetString57())
      );
    } finally {
      // Deletes recursively only when the work directory sits directly in the temp path and
      // carries the expected prefix.
      var parent = Path.GetDirectoryName(workDirectory);
      if (
        parent == Path.TrimEndingDirectorySeparator(Path.GetTempPath())
        && Path.GetFileName(workDirectory)
          .StartsWith(StringTable.GetString12(), StringComparison.Ordinal)
      ) {
        Directory.Delete(workDirectory, true);
      }
    }
  }

  /// <summary>
  /// Uses the header's column widths: 18, 14, 12, 11, 11 and 10. A null fraction prints a fixed
  /// placeholder, and milliseconds are divided by 1000, so 1500 becomes 1.5 before formatting.
  /// </summary>
  private static void PrintResult(BenchmarkResult result) {
    var ratio = result.FractionOfOriginal is { } fraction
      ? (100 * fraction).ToString(
        StringTable.GetString58()
      )
      : StringTable.GetString59();
    Console.WriteLine(
      $"{result.Method,-18}" +
      StringTable.GetString26() +
      $"{result.ArchiveBytes.ToString(StringTable.GetString19()),14}" +
      StringTable.GetString26() +
      $"{ratio,12}" +
      StringTable.GetString26() +
      $"{(result.CompressionMilliseconds
        / 1000).ToString(StringTable.GetString60()),11}" +
      StringTable.GetString26() +
      $"{(result.ExtractionMilliseconds
        / 1000).ToString(StringTable.GetString60()),11}" +
      StringTable.GetString26() +
      $"{StringTable.GetString61(),10}"
    );
  }

  /// <summary>
  /// Builds entries from the snapshot rather than a fresh scan, so their names match exactly what
  /// Verify expects. FileMode.CreateNew fails if the archive already exists.
  /// </summary>
  private static void CreateZip(
    string root,
    string expectedRoot,
    string archive,
    CompressionLevel level,
    DirectorySnapshot expected
  ) {
    using var stream = new FileStream(
      archive,
      FileMode.CreateNew,
      FileAccess.ReadWrite,
      FileShare.None
    );
    // Disposing the ZipArchive first writes its central directory before the FileStream closes.
    using (
      var zip = new ZipArchive(stream, ZipArchiveMode.Create)
    ) {
      // Directory entries, including empty directories, are added before files, all prefixed with
      // expectedRoot.
      zip.CreateEntry(expectedRoot + StringTable.GetString62());
      foreach (var directory in expected.Directories)
        zip.CreateEntry(
          expectedRoot + StringTable.GetString62() + directory
            + StringTable.GetString62()
        );

      foreach (var file in expected.Files.Keys) {
        var entry = zip.CreateEntry(
          expectedRoot + StringTable.GetString62() + file,
          level
        );
        // Snapshot keys use forward slashes, so they are converted back to the platform separator
        // to open the source file.
        using var input = File.OpenRead(
          Path.Combine(
            root,
            file.Replace('/', Path.DirectorySeparatorChar)
          )
        );
        using var output = entry.Open();
        input.CopyTo(output);
      }
    }
  }

  /// <summary>
  /// Walks the tree depth-first with an explicit stack, recording each directory and file by its
  /// root-relative path, plus each file's length and SHA-256 hex digest. A reparse point at the
  /// root or below aborts with IOException instead of being followed.
  /// </summary>
  private static DirectorySnapshot TakeSnapshot(string root) {
    var attributes = File.GetAttributes(root);
    if ((attributes & FileAttributes.ReparsePoint) != 0)
      throw new IOException(
        Localizer.Localize(StringTable.GetString63(), StringTable.GetString64())
      );

    // Ordinal sorting gives one order regardless of culture, which keeps ComputeTreeHash and zip
    // entry order stable.
    var files = new SortedDictionary<string, FileEntry>(
      StringComparer.Ordinal
    );
    SortedSet<string> directories = new(StringComparer.Ordinal);

    Stack<string> pending = [];
    pending.Push(root);
    while (pending.TryPop(out var directory)) {
      foreach (var path in Directory.EnumerateFileSystemEntries(directory)) {
        var attribute = File.GetAttributes(path);
        if ((attribute & FileAttributes.ReparsePoint) != 0)
          throw new IOException(
            Localizer.Localize(
              StringTable.GetString65() + path,
              StringTable.GetString66() + path
            )
          );

        // Normalizing to forward slashes makes snapshots from Windows and Unix paths compare
        // equal.
        var relative = Path.GetRelativePath(root, path)
          .Replace('\\', '/');
        if ((attribute & FileAttributes.Directory) != 0) {
          directories.Add(relative);
          pending.Push(path);
        } else {
          // Length and hash come from the same open stream; HashData reads it to the end.
          using var stream = File.OpenRead(path);
          files.Add(
            relative,
            new FileEntry(
              stream.Length,
              Convert.ToHexString(
                SHA256.HashData(stream)
              )
            )
          );
        }
      }
    }

    return new DirectorySnapshot(files, directories);
  }

  /// <summary>
  /// Equal file counts plus every expected key present in actual means the key sets are identical;
  /// FileEntry record equality then compares length and hash together.
  /// </summary>
  private static void Verify(DirectorySnapshot expected, DirectorySnapshot actual) {
    if (
      !expected.Directories.SetEquals(actual.Directories)
      || expected.Files.Count != actual.Files.Count
      || expected.Files.Any(entry =>
        !actual.Files.TryGetValue(entry.Key, out var value)
        || value != entry.Value
      )
    )
      throw new InvalidDataException(
        Localizer.Localize(StringTable.GetString67(), StringTable.GetString68())
      );
  }

  /// <summary>
  /// Appends one JSON object per directory, then one per file, to a single SHA-256 in sorted order,
  /// so identical trees give identical hashes and each path stays separate from its length and
  /// digest.
  /// </summary>
  private static string ComputeTreeHash(DirectorySnapshot itemsAndHashes) {
    using var hash = IncrementalHash.CreateHash(
      HashAlgorithmName.SHA256
    );
    foreach (var directory in itemsAndHashes.Directories)
      hash.AppendData(
        JsonSerializer.SerializeToUtf8Bytes(
          new { Path = directory }
        )
      );

    foreach (var (path, entry) in itemsAndHashes.Files)
      hash.AppendData(
        JsonSerializer.SerializeToUtf8Bytes(
          new {
            Path = path,
            entry.Length,
            entry.Sha256,
          }
        )
      );

    return Convert.ToHexString(hash.GetHashAndReset());
  }

  /// <summary>
  /// Requested is inside when its path relative to root equals the GetString53 value, or is not
  /// rooted and neither equals the GetString69 value nor starts with it plus a separator. On
  /// Windows a path on another drive comes back rooted, so it counts as outside.
  /// </summary>
  private static bool IsInside(string root, string requested) {
    var relative = Path.GetRelativePath(root, requested);
    return
      relative == StringTable.GetString53()
      || (
        !Path.IsPathRooted(relative)
        && relative != StringTable.GetString69()
        && !relative.StartsWith(
          StringTable.GetString69() + Path.DirectorySeparatorChar,
          StringComparison.Ordinal
        )
      );
  }

  private sealed record FileEntry(
    long Length,
    string Sha256
  );

  /// <summary>
  /// Both collections are ordinally sorted, which fixes iteration order for CreateZip and
  /// ComputeTreeHash.
  /// </summary>
  private sealed record DirectorySnapshot(
    SortedDictionary<string, FileEntry> Files,
    SortedSet<string> Directories
  );

  /// <summary>
  /// Printed by PrintResult and serialized into the report's Methods array; FractionOfOriginal is
  /// archive size over uncompressed total.
  /// </summary>
  private sealed record BenchmarkResult(
    string Method,
    long ArchiveBytes,
    double? FractionOfOriginal,
    double CompressionMilliseconds,
    double ExtractionMilliseconds,
    bool Verified
  );
}
