global using System.IO.Compression;
global using Jalrinix.Core;
global using static ArchiveCli.CompressionBenchmark;
