global using Archiving;
global using ArchiveFacade = Archiving.ArchiveOps;
global using ArchiveHandle = Archiving.ArchiveReader;
global using Localizer = Archiving.CultureHelper;

namespace ArchiveCli;

internal static class LibraryTextNames {
	extension(CultureHelper) {
		public static string A(string italian, string english) => CultureHelper.Localize(italian, english);
	}
}
