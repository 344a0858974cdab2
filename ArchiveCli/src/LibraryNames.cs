global using Archiving;
global using ArchiveFacade = Archiving.ArchiveOps;
global using ArchiveHandle = Archiving.ArchiveReader;
global using Localizer = Archiving.CultureHelper;

namespace ArchiveCli;

// The library's members under the names the handlers call them by.
internal static class LibraryNames {
	extension(ArchiveOps) {
		public static ArchiveStatistics A(string archivePath, IEnumerable<string> sources, CompressionProfile profile, IProgress<ArchiveProgress> progress = null, string password = null) => ArchiveOps.Create(archivePath, sources, profile, progress, password);
		public static ArchiveReader A(string path, string password) => ArchiveOps.OpenArchive(path, password);
		public static bool A(string path) => ArchiveOps.IsProtectedArchive(path);
	}
	extension(ArchiveReader archive) {
		public void A(string targetDirectory, long maxDecodedBytes) => archive.ExtractAll(targetDirectory, maxDecodedBytes);
		public void A(long maxDecodedBytes) => archive.Verify(maxDecodedBytes);
	}
}

internal static class LibraryTextNames {
	extension(CultureHelper) {
		public static string A(string italian, string english) => CultureHelper.Localize(italian, english);
	}
	extension(HardwareProbe) {
		public static Task<HardwareReport> A() => HardwareProbe.CollectAsync();
	}
}
