global using Archiving;
global using ArchiveFacade = Archiving.ArchiveOps;
global using ArchiveHandle = Archiving.ArchiveReader;
global using Localizer = Archiving.CultureHelper;
