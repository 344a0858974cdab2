/*
 * Wraps a native compression library so that single byte arrays of at most 1048576 bytes can be
 * compressed and decompressed. The Lazy field Loaded runs Load once, on the first read of
 * Loaded.Value. Load finds the library file, loads it, resolves its exports into a NativeBindings
 * object and rejects versions below MinimumVersion. The result is cached for the process: either
 * the bindings or a failure message. Compress and Decompress pin their arrays with PinnedBuffer,
 * call the cached delegates, and pass each size-or-error result through ThrowIfError before
 * checking it against expected bounds.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Resources;

namespace Archiving
{
    // Process-wide bindings to the native compression library. The library is loaded lazily on first
    // use; a missing or outdated library leaves the bindings unavailable instead of throwing at startup.
    internal static class ZstdNative
    {
        private const uint MinimumVersion = 10504u;

        private const uint FrameMagic = 4247762216u;

        private const int MaxCompressedLength = 1114112;

        /// <summary>
        /// Reading Loaded.Value here triggers the one-time load, so the first check pays the cost
        /// of finding and loading the library.
        /// </summary>
        internal static bool IsAvailable => Loaded.Value.Bindings is not null;

        /// <summary>
        /// Falls back to a string-table text when no bindings were loaded.
        /// </summary>
        internal static string Version =>
            Loaded.Value.Bindings?.DisplayVersion ?? StringTable.GetString368();

        // Why the load didn't yield usable bindings, null when available.
        internal static string UnavailableReason => Loaded.Value.Failure;

        /// <summary>
        /// Resolves the named export on each call and wraps it in a new delegate. It throws
        /// InvalidOperationException with the load failure when the library is unavailable, and
        /// NativeLibrary.GetExport throws EntryPointNotFoundException when the name isn't exported.
        /// </summary>
        internal static T GetFunction<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(
                NativeLibrary.GetExport(
                    (Loaded.Value.Bindings ?? throw new InvalidOperationException(UnavailableMessage())).LibraryHandle,
                    name));

        /// <summary>
        /// Returns a new array holding exactly the compressed bytes. The level must lie within the
        /// MinLevel to MaxLevel range that the library reported at load time.
        /// </summary>
        internal static byte[] Compress(byte[] source, int level)
        {
            ArgumentNullException.ThrowIfNull(source, StringTable.GetString369());
            // This is the same ceiling that Decompress places on expectedLength.
            if (source.Length > 1048576)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString369(),
                    CultureHelper.Localize(StringTable.GetString370(), StringTable.GetString371()));
            }

            NativeBindings bindings = Loaded.Value.Bindings ?? throw new InvalidOperationException(UnavailableMessage());
            if (level < bindings.MinLevel || level > bindings.MaxLevel)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString372(),
                    CultureHelper.Localize(
                        $"{StringTable.GetString373()}{bindings.MinLevel}{StringTable.GetString267()}{bindings.MaxLevel}{StringTable.GetString266()}",
                        $"{StringTable.GetString374()}{bindings.MinLevel}{StringTable.GetString267()}{bindings.MaxLevel}{StringTable.GetString266()}"));
            }

            // Sizes the destination from the library's worst-case bound: exact, no growth loop.
            nuint bound = bindings.CompressBound((nuint)source.Length);
            // A bound that the library flags as an error is reported before the range test, so a
            // failing size query surfaces with the native error name.
            ThrowIfError(bindings, bound, StringTable.GetString375());
            // Rejects a zero bound and any bound above MaxCompressedLength, which also caps the
            // allocation below.
            if (bound == 0 || bound > MaxCompressedLength)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString376(), StringTable.GetString377()));
            }
            // bound <= MaxCompressedLength here, so the int conversion can't overflow.
            byte[] destination = new byte[(int)bound];
            using PinnedBuffer input = new PinnedBuffer(source);
            using PinnedBuffer output = new PinnedBuffer(destination);

            // Both buffers stay pinned until the method returns, because the using declarations
            // dispose them only at scope exit, after the native call and the final copy.
            nuint written = bindings.Compress(output.Pointer, bound, input.Pointer, (nuint)source.Length, level);
            ThrowIfError(bindings, written, CultureHelper.Localize(StringTable.GetString378(), StringTable.GetString379()));
            // A successful call must have written at least one byte and no more than the capacity
            // it was given.
            if (written == 0 || written > bound)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString380(), StringTable.GetString381()));
            }

            // The destination was sized for the worst case, so only the first written bytes are
            // copied out; for example, a bound of 120 with 37 bytes written returns a 37-byte
            // array.
            return destination.AsSpan(0, (int)written).ToArray();
        }

        /// <summary>
        /// Decompresses a single frame whose declared content size must equal expectedLength. Every
        /// rejection after the null check raises InvalidDataException, including an unavailable
        /// library.
        /// </summary>
        internal static byte[] Decompress(byte[] source, int expectedLength)
        {
            ArgumentNullException.ThrowIfNull(source, StringTable.GetString382());
            // The length tests come before the magic read and the || operator short-circuits, so
            // arrays under 6 bytes are refused before ReadUInt32LittleEndian could throw on them.
            if (expectedLength < 0 || expectedLength > 1048576 || source.Length < 6 || source.Length > MaxCompressedLength ||
                BinaryPrimitives.ReadUInt32LittleEndian(source) != FrameMagic)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString383(), StringTable.GetString384()));
            }

            NativeBindings bindings = Loaded.Value.Bindings ?? throw new InvalidDataException(UnavailableMessage());
            using PinnedBuffer input = new(source);
            nuint frameSize = bindings.FrameCompressedSize(input.Pointer, (nuint)source.Length);
            ThrowIfError(bindings, frameSize, CultureHelper.Localize(StringTable.GetString385(), StringTable.GetString386()));
            // The reported frame size must equal the whole input length, so input with extra
            // trailing bytes, or with too few, is refused.
            if ((nint)frameSize != source.Length)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString387(), StringTable.GetString388()));
            }

            // This result is not passed to ThrowIfError. After the cast to long, any value outside
            // 0 to 1048576 cannot equal expectedLength and is refused here, before the output
            // buffer is allocated.
            if ((long)bindings.FrameContentSize(input.Pointer, (nuint)source.Length) != expectedLength)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString389(), StringTable.GetString390()));
            }

            // The capacity equals expectedLength exactly, which the frame was just checked to
            // declare.
            byte[] destination = new byte[expectedLength];
            using PinnedBuffer output = new(destination);
            nuint written = bindings.Decompress(output.Pointer, (nuint)destination.Length, input.Pointer, (nuint)source.Length);
            ThrowIfError(bindings, written, CultureHelper.Localize(StringTable.GetString391(), StringTable.GetString392()));
            // The header check alone does not prove how many bytes the call produced, so the
            // returned count is checked as well.
            if ((nint)written != expectedLength)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString393(), StringTable.GetString394()));
            }

            return destination;
        }

        /// <summary>
        /// Native size-returning functions signal failure through the returned value; IsError
        /// returning zero means the value is a real size. On error, the message combines the
        /// caller's operation label with the library's error name.
        /// </summary>
        private static void ThrowIfError(NativeBindings bindings, nuint code, string operation)
        {
            if (bindings.IsError(code) == 0)
            {
                return;
            }

            // PtrToStringAnsi returns null for a zero pointer; in that case a fixed string-table
            // text is used instead.
            string error = Marshal.PtrToStringAnsi(bindings.ErrorName(code)) ??
                CultureHelper.Localize(StringTable.GetString395(), StringTable.GetString396());
            throw new InvalidDataException(
                $"{StringTable.GetString397()}{operation}{StringTable.GetString398()}{error}{StringTable.GetString266()}");
        }

        /// <summary>
        /// Every LoadResult that Load returns with null Bindings carries a message, so Failure is
        /// set whenever this is reached.
        /// </summary>
        private static string UnavailableMessage() =>
            CultureHelper.Localize(StringTable.GetString399(), StringTable.GetString400()) + Loaded.Value.Failure;

        /// <summary>
        /// Returns either usable bindings or a failure message instead of throwing for the listed
        /// load errors. Exceptions outside the filter escape, and in ExecutionAndPublication mode
        /// Lazy caches such an exception and rethrows it on each later access.
        /// </summary>
        private static LoadResult Load()
        {
            // Declared outside the try block so that the catch block can free a library that
            // loaded but whose exports failed to resolve.
            nint handle = 0;
            try
            {
                // When this environment variable is set, it replaces the default location in the
                // application's base directory.
                string? overridePath = Environment.GetEnvironmentVariable(StringTable.GetString401());
                string fileName = OperatingSystem.IsWindows() ? StringTable.GetString404() :
                    OperatingSystem.IsMacOS() ? StringTable.GetString403() : StringTable.GetString402();
                string path;
                if (overridePath is not null)
                {
                    // An override must name the library file by its full path.
                    if (!System.IO.Path.IsPathFullyQualified(overridePath))
                    {
                        return new LoadResult(null, CultureHelper.Localize(StringTable.GetString405(), StringTable.GetString406()));
                    }
                    // GetFullPath normalizes segments such as "..", so the existence check and the
                    // load use the same resolved path.
                    path = System.IO.Path.GetFullPath(overridePath);
                }
                else
                {
                    path = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppContext.BaseDirectory, fileName));
                }
                // Checking existence first yields a failure message that names the resolved path
                // instead of a generic load error.
                if (!File.Exists(path))
                {
                    return new LoadResult(null, CultureHelper.Localize(
                        StringTable.GetString407() + path,
                        StringTable.GetString408() + path));
                }
                // The search flags limit where the library's own dependencies are looked up: its
                // own directory and the system directory.
                handle = NativeLibrary.Load(path, typeof(ZstdNative).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
                // Constructing the bindings resolves every export at once, so a missing export
                // throws EntryPointNotFoundException here and is caught below.
                NativeBindings bindings = new(handle);
                // VersionNumber is encoded as major*10000 + minor*100 + patch, so MinimumVersion 10504
                // means 1.5.4, the oldest release checked to hold every export both bindings take;
                // version 1.5.2 is 10502 and is refused.
                if (bindings.VersionNumber < MinimumVersion)
                {
                    // The handle is freed before returning, so the rejected bindings object is
                    // discarded and never exposed.
                    NativeLibrary.Free(handle);
                    return new LoadResult(null,
                        CultureHelper.Localize(
                            StringTable.GetString409() + bindings.DisplayVersion + StringTable.GetString410(),
                            StringTable.GetString409() + bindings.DisplayVersion + StringTable.GetString411()));
                }
                return new LoadResult(bindings, null);
            }
            catch (Exception exception) when (
                exception is DllNotFoundException or
                BadImageFormatException or
                EntryPointNotFoundException or
                System.IO.IOException or
                UnauthorizedAccessException or
                ArgumentException or
                NotSupportedException
            )
            {
                // The handle is still 0 if NativeLibrary.Load itself failed, in which case nothing
                // is freed.
                if (handle != 0)
                {
                    NativeLibrary.Free(handle);
                }
                return new LoadResult(null, exception.Message);
            }
        }

        /// <summary>
        /// ExecutionAndPublication lets only one thread run Load; other threads wait and share its
        /// result.
        /// </summary>
        private static readonly Lazy<LoadResult> Loaded = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Exactly one of the two members is set in every result that Load returns.
        /// </summary>
        private sealed record LoadResult(NativeBindings? Bindings, string? Failure);

        /// <summary>
        /// Pins an array for the lifetime of the object so the garbage collector cannot move it
        /// while native code holds its address. Pointer is valid only until Dispose is called.
        /// </summary>
        private sealed class PinnedBuffer : IDisposable
        {
            private GCHandle handle;
            internal nint Pointer => handle.AddrOfPinnedObject();
            internal PinnedBuffer(byte[] buffer) => handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            /// <summary>
            /// Free clears the handle field, so IsAllocated makes a second Dispose call a no-op.
            /// </summary>
            public void Dispose() { if (handle.IsAllocated) { handle.Free(); } }
        }

        // Resolved native entry points.
        private sealed class NativeBindings
        {
            internal readonly nint LibraryHandle;
            internal readonly uint VersionNumber;
            internal readonly int MinLevel;
            internal readonly int MaxLevel;
            internal readonly CompressBoundDelegate CompressBound;
            internal readonly CompressDelegate Compress;
            internal readonly DecompressDelegate Decompress;
            internal readonly FrameCompressedSizeDelegate FrameCompressedSize;
            internal readonly FrameContentSizeDelegate FrameContentSize;
            internal readonly IsErrorDelegate IsError;
            internal readonly ErrorNameDelegate ErrorName;

            /// <summary>
            /// Splits the encoded number back into three parts: 10504 gives 10504/10000 = 1,
            /// (10504/100)%100 = 5 and 10504%100 = 4, joined by the GetString266 separator.
            /// </summary>
            internal string DisplayVersion =>
                $"{VersionNumber / 10000u}{StringTable.GetString266()}{(VersionNumber / 100u) % 100u}{StringTable.GetString266()}{VersionNumber % 100u}";

            /// <summary>
            /// The version and level limits are read once by calling their exports immediately. The
            /// remaining exports are kept as delegates for later calls.
            /// </summary>
            internal NativeBindings(nint handle)
            {
                LibraryHandle = handle;
                VersionNumber = GetExport<VersionDelegate>(StringTable.GetString529())();
                MinLevel = GetExport<LevelBoundDelegate>(StringTable.GetString530())();
                MaxLevel = GetExport<LevelBoundDelegate>(StringTable.GetString531())();
                CompressBound = GetExport<CompressBoundDelegate>(StringTable.GetString452());
                Compress = GetExport<CompressDelegate>(StringTable.GetString532());
                Decompress = GetExport<DecompressDelegate>(StringTable.GetString533());
                FrameCompressedSize = GetExport<FrameCompressedSizeDelegate>(StringTable.GetString453());
                FrameContentSize = GetExport<FrameContentSizeDelegate>(StringTable.GetString534());
                IsError = GetExport<IsErrorDelegate>(StringTable.GetString455());
                ErrorName = GetExport<ErrorNameDelegate>(StringTable.GetString456());

                // Uses the constructor's handle parameter, which is the same value stored in
                // LibraryHandle.
                T GetExport<T>(string name) where T : Delegate =>
                    Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, name));
            }
        }

        /// <summary>
        /// Every entry point uses the C calling convention, and nuint matches the native size type.
        /// The size results from these entry points go through ThrowIfError, because errors are
        /// encoded in them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int LevelBoundDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint CompressDelegate(nint destination, nuint destinationSize, nint source, nuint sourceSize, int level);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint FrameCompressedSizeDelegate(nint source, nuint size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint IsErrorDelegate(nuint code);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint VersionDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint CompressBoundDelegate(nuint size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nuint DecompressDelegate(nint destination, nuint destinationSize, nint source, nuint sourceSize);

        /// <summary>
        /// Returns a 64-bit value that Decompress casts to long before comparing it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong FrameContentSizeDelegate(nint source, nuint size);

        /// <summary>
        /// Returns a pointer to a native string, which ThrowIfError copies into a managed string
        /// without freeing it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint ErrorNameDelegate(nuint code);
    }
}
