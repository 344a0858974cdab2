/*
 * Splits a file into chunks of up to 32 MiB and compresses them in parallel through a natively
 * loaded compression library. Chunks go in pairs, and the second chunk of each pair uses the first
 * as a prefix dictionary. CompressStream reads chunks on the enumerating thread, hands each pair
 * to a task, and yields BlockPair results in file order while capping how many tasks run at once.
 * NativeCodec pins managed buffers, creates and frees a native context per call, and checks frame
 * headers and sizes before decompressing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Jalrinix.Core;

namespace Archiving;

internal static class StreamCompression
{
	/// <summary>
	/// Upper bound, in bytes (32 MiB), of each chunk ReadChunk returns, so one BlockPair covers at
	/// most 64 MiB of input.
	/// </summary>
	internal const int MaxReadChunkSize = 33554432;

	/// <summary>
	/// Files below 64 MiB are never probed; since this is far above the 1 MiB sample, lastOffset in
	/// ProbeCompressibility is always positive.
	/// </summary>
	internal const long LargeFileThreshold = 67108864L;

	/// <summary>
	/// Samples 1 MiB at the start, middle and end and compares a delta-filtered Brotli size against
	/// a plain Zstd size. Returns false for small files or once two samples favour the filter;
	/// otherwise true. The stream position is restored in every case, including on cancellation or
	/// read failure.
	/// </summary>
	internal static bool ProbeCompressibility(FileStream file, CancellationToken ct = default)
	{
		if (file.Length < LargeFileThreshold)
		{
			return false;
		}
		long position = file.Position;
		int hits = 0;
		byte[] sample = new byte[1048576];
		try
		{
			long lastOffset = file.Length - sample.Length;
			foreach (long offset in new long[3]
			{
				0L,
				lastOffset / 2,
				lastOffset
			})
			{
				ct.ThrowIfCancellationRequested();
				// Rounds the offset down to a multiple of 8, keeping samples aligned for the delta
				// filter.
				file.Position = offset - offset % 8;
				StreamIO.ReadExactly(file, sample, ct);
				(byte[] Payload, string Transform)? filtered = DeltaFilterCodec.EncodeBest(sample);
				if (filtered.HasValue)
				{
					int filteredSize = BlockCompressor.BrotliCompress(filtered.Value.Payload, 4).Length;
					ct.ThrowIfCancellationRequested();
					int plainSize = ZstdNative.Compress(sample, 3).Length;
					ct.ThrowIfCancellationRequested();
					// A sample counts only if the filtered output plus 24 bytes is under half the
					// plain size: plain 400000 and filtered 150000 gives 150024 < 200000, a hit.
					if (filteredSize + 24 < plainSize * 0.5)
					{
						hits++;
						if (hits >= 2)
						{
							return false;
						}
					}
				}
			}
			return true;
		}
		finally
		{
			file.Position = position;
		}
	}

	/// <summary>
	/// Lazy iterator: nothing is read until enumeration starts, and the file position advances as
	/// results are pulled, so the caller must not move the stream meanwhile.
	/// </summary>
	internal static IEnumerable<BlockPair> CompressStream(FileStream file, CompressionProfile profile, CancellationToken ct = default)
	{
		GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();
		// One worker per 6 GiB of available memory, clamped to 1..4. With 16 GiB, 16/6 truncates
		// to 2; with 12 processors the CPU limit is min(4, 6) = 4, so workers is 2.
		int memoryLimit = (int)Math.Clamp(memoryInfo.TotalAvailableMemoryBytes / 6442450944L, 1L, 4L);
		int workers = Math.Min(memoryLimit, Math.Min(4, Math.Max(1, Environment.ProcessorCount / 2)));
		int level = profile switch
		{
			CompressionProfile.Fast => 3,
			CompressionProfile.Small => 15,
			_ => 9,
		};
		Queue<Task<BlockPair>> pending = new Queue<Task<BlockPair>>();
		long length = file.Length;
		try
		{
			byte[]? chunk;
			// Chunks are read in twos; an 80 MiB file yields pairs (32, 32) and (16, null).
			while ((chunk = ReadChunk(file, length, ct)) != null)
			{
				byte[] first = chunk;
				byte[]? second = ReadChunk(file, length, ct);
				// first and second are captured as fresh locals each pass, so the task keeps its
				// own buffers even after the loop reads the next chunk.
				pending.Enqueue(Task.Run(() => new BlockPair(
					CompressChunk(first, null, level, ct),
					second == null ? null : CompressChunk(second, first, level, ct))));
				// Waiting on the oldest task once the queue is full bounds memory to about workers
				// × 64 MiB of input and keeps output in read order.
				if (pending.Count >= workers)
				{
					BlockPair result = pending.Dequeue().GetAwaiter().GetResult();
					ct.ThrowIfCancellationRequested();
					yield return result;
				}
			}
			while (pending.Count > 0)
			{
				BlockPair result = pending.Dequeue().GetAwaiter().GetResult();
				ct.ThrowIfCancellationRequested();
				yield return result;
			}
		}
		finally
		{
			// Reached on early disposal, cancellation or a fault. It waits out every queued task
			// and discards its result or exception, so no compression keeps running after the
			// iterator ends.
			foreach (Task<BlockPair> item in pending)
			{
				try
				{
					item.GetAwaiter().GetResult();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Returns null at end of file. length is captured once by the caller, so bytes appended during
	/// compression are ignored.
	/// </summary>
	private static byte[]? ReadChunk(FileStream file, long length, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		int size = (int)Math.Min(MaxReadChunkSize, length - file.Position);
		if (size == 0)
		{
			return null;
		}
		byte[] buffer = new byte[size];
		StreamIO.ReadExactly(file, buffer, ct);
		return buffer;
	}

	/// <summary>
	/// The digest is always taken over the uncompressed chunk, whichever payload is kept.
	/// </summary>
	private static CompressedBlock CompressChunk(byte[] data, byte[]? prefix, int level, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		string digest = Convert.ToHexString(SHA256.HashData(data));
		byte[] compressed = NativeCodec.CompressBlock(data, level, prefix);
		ct.ThrowIfCancellationRequested();
		// When compression does not shrink the chunk, the raw bytes are stored and UsesPrefix is
		// false even if a prefix was given. The three codec labels tell raw, standalone and
		// prefixed blocks apart.
		if (compressed.Length >= data.Length)
		{
			return new CompressedBlock(data, data.Length, digest, UsesPrefix: false, Resources.StringTable.GetString68());
		}
		return new CompressedBlock(compressed, data.Length, digest, prefix != null, prefix == null ? Resources.StringTable.GetString69() : Resources.StringTable.GetString70());
	}

	internal sealed record CompressedBlock(byte[] Payload, int Length, string Digest, bool UsesPrefix, string Codec);

	internal sealed record BlockPair(CompressedBlock First, CompressedBlock? Second);
}

internal static class NativeCodec
{
	/// <summary>
	/// Largest input or prefix (64 MiB) accepted in either direction.
	/// </summary>
	internal const int MaxDataSize = 67108864;

	/// <summary>
	/// Used on both the compress and decompress sides, so both use the same window setting.
	/// </summary>
	private const int WindowLog = 27;

	/// <summary>
	/// The native functions are resolved once, on the first compress or decompress call; Lazy's
	/// default mode makes that first resolution thread-safe.
	/// </summary>
	private static readonly Lazy<NativeApi> Api = new Lazy<NativeApi>(() => new NativeApi());

	internal static byte[] CompressBlock(byte[] input, int level, byte[]? prefix = null)
	{
		// Levels outside 1..15 are rejected here before any native call.
		if (input.Length > MaxDataSize || (prefix != null && prefix.Length > MaxDataSize) || level < 1 || level > 15)
		{
			throw new ArgumentOutOfRangeException(Resources.StringTable.GetString227());
		}
		NativeApi api = Api.Value;
		nuint bound = api.GetCompressBound((nuint)input.Length);
		api.CheckResult(bound);
		// The bound for a 64 MiB input must stay within 68157440 bytes (65 MiB), the same ceiling
		// DecompressBlock applies to compressed input.
		if (bound > 68157440u)
		{
			throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString228(), Resources.StringTable.GetString229()));
		}
		byte[] output = new byte[(int)bound];
		using PinnedBuffer inputPin = new PinnedBuffer(input);
		using PinnedBuffer outputPin = new PinnedBuffer(output);
		using PinnedBuffer prefixPin = new PinnedBuffer(prefix ?? Array.Empty<byte>());
		nint context = api.CreateCompressor();
		// A zero handle means the context could not be created.
		if (context == 0)
		{
			throw new OutOfMemoryException(CultureHelper.Localize(Resources.StringTable.GetString230(), Resources.StringTable.GetString231()));
		}
		try
		{
			api.CheckResult(api.SetCompressionParameter(context, 100, level));
			api.CheckResult(api.SetCompressionParameter(context, 160, 1));
			api.CheckResult(api.SetCompressionParameter(context, 101, WindowLog));
			api.CheckResult(api.SetCompressionParameter(context, 400, 0));
			api.CheckResult(api.SetCompressionParameter(context, 200, 1));
			if (prefix != null && prefix.Length != 0)
			{
				api.CheckResult(api.LoadCompressorDictionary(context, prefixPin.Pointer, (nuint)prefix.Length));
			}
			nuint written = api.Compress(context, outputPin.Pointer, bound, inputPin.Pointer, (nuint)input.Length);
			api.CheckResult(written);
			// Zero written bytes or a count above the buffer size is treated as corrupt output.
			// The result is copied into an array trimmed to the written length.
			if (written == 0 || written > bound)
			{
				throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString232(), Resources.StringTable.GetString233()));
			}
			return output.AsSpan(0, (int)written).ToArray();
		}
		finally
		{
			api.FreeCompressor(context);
		}
	}

	/// <summary>
	/// Checks everything it can before allocating output: size limits, a minimum length of 6, a
	/// fixed 4-byte little-endian signature, and library availability.
	/// </summary>
	internal static byte[] DecompressBlock(byte[] input, int expectedLength, byte[]? prefix = null)
	{
		if (expectedLength < 0 || expectedLength > MaxDataSize || (prefix != null && prefix.Length > MaxDataSize) || input.Length < 6 || input.Length > 68157440 || BinaryPrimitives.ReadUInt32LittleEndian(input) != 4247762216u)
		{
			throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString234(), Resources.StringTable.GetString235()));
		}
		if (!ZstdNative.IsAvailable)
		{
			throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString236(), Resources.StringTable.GetString237()));
		}
		NativeApi api = Api.Value;
		using PinnedBuffer inputPin = new PinnedBuffer(input);
		nuint frameSize = api.GetFrameContentSize(inputPin.Pointer, (nuint)input.Length);
		api.CheckResult(frameSize);
		if ((nint)frameSize != input.Length)
		{
			throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString238(), Resources.StringTable.GetString239()));
		}
		nuint headerResult = api.ReadFrameHeader(out FrameHeader header, inputPin.Pointer, (nuint)input.Length);
		api.CheckResult(headerResult);
		// The header must be complete (result 0), have zero reserved fields, declare exactly
		// expectedLength bytes, and need no window larger than 134217728 bytes (2^27, matching
		// WindowLog).
		if (headerResult != 0 || header.ReservedFlags != 0 || (long)header.ContentSize != expectedLength || header.WindowSize > 134217728uL || header.ReservedBits != 0)
		{
			throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString240(), Resources.StringTable.GetString241()));
		}
		byte[] output = new byte[expectedLength];
		using PinnedBuffer outputPin = new PinnedBuffer(output);
		using PinnedBuffer prefixPin = new PinnedBuffer(prefix ?? Array.Empty<byte>());
		nint context = api.CreateDecompressor();
		if (context == 0)
		{
			throw new OutOfMemoryException(CultureHelper.Localize(Resources.StringTable.GetString242(), Resources.StringTable.GetString243()));
		}
		try
		{
			api.CheckResult(api.SetDecompressionParameter(context, 100, WindowLog));
			if (prefix != null && prefix.Length != 0)
			{
				api.CheckResult(api.LoadDecompressorDictionary(context, prefixPin.Pointer, (nuint)prefix.Length));
			}
			nuint written = api.Decompress(context, outputPin.Pointer, (nuint)output.Length, inputPin.Pointer, (nuint)input.Length);
			api.CheckResult(written);
			// A short or long decompression is rejected even when the native call reports success.
			if ((nint)written != expectedLength)
			{
				throw new InvalidDataException(CultureHelper.Localize(Resources.StringTable.GetString244(), Resources.StringTable.GetString245()));
			}
			return output;
		}
		finally
		{
			api.FreeDecompressor(context);
		}
	}

	/// <summary>
	/// Pins an array so its address stays fixed while native code uses it; Dispose is needed to
	/// release the pin.
	/// </summary>
	private sealed class PinnedBuffer : IDisposable
	{
		private GCHandle handle;

		internal nint Pointer => handle.AddrOfPinnedObject();

		internal PinnedBuffer(byte[] data)
		{
			handle = GCHandle.Alloc(data, GCHandleType.Pinned);
		}

		public void Dispose()
		{
			if (handle.IsAllocated)
			{
				handle.Free();
			}
		}
	}

	private sealed class NativeApi
	{
		/// <summary>
		/// Converts a native size-or-error return into an InvalidDataException carrying the
		/// library's error name; non-error values pass through unchanged.
		/// </summary>
		internal void CheckResult(nuint code)
		{
			if (isError(code) != 0)
			{
				throw new InvalidDataException(Resources.StringTable.GetString440() + Marshal.PtrToStringAnsi(getErrorName(code)));
			}
		}

		/// <summary>
		/// Each export is bound once when NativeApi is built; a failed lookup surfaces when
		/// Api.Value is first read.
		/// </summary>
		internal readonly CreateContextDelegate CreateCompressor = ZstdNative.GetFunction<CreateContextDelegate>(Resources.StringTable.GetString442());

		internal readonly CreateContextDelegate CreateDecompressor = ZstdNative.GetFunction<CreateContextDelegate>(Resources.StringTable.GetString443());

		internal readonly FreeContextDelegate FreeCompressor = ZstdNative.GetFunction<FreeContextDelegate>(Resources.StringTable.GetString444());

		internal readonly FreeContextDelegate FreeDecompressor = ZstdNative.GetFunction<FreeContextDelegate>(Resources.StringTable.GetString445());

		internal readonly SetParameterDelegate SetCompressionParameter = ZstdNative.GetFunction<SetParameterDelegate>(Resources.StringTable.GetString446());

		internal readonly SetParameterDelegate SetDecompressionParameter = ZstdNative.GetFunction<SetParameterDelegate>(Resources.StringTable.GetString447());

		internal readonly LoadDictionaryDelegate LoadCompressorDictionary = ZstdNative.GetFunction<LoadDictionaryDelegate>(Resources.StringTable.GetString448());

		internal readonly LoadDictionaryDelegate LoadDecompressorDictionary = ZstdNative.GetFunction<LoadDictionaryDelegate>(Resources.StringTable.GetString449());

		internal readonly CompressDelegate Compress = ZstdNative.GetFunction<CompressDelegate>(Resources.StringTable.GetString450());

		internal readonly CompressDelegate Decompress = ZstdNative.GetFunction<CompressDelegate>(Resources.StringTable.GetString451());

		internal readonly GetBoundDelegate GetCompressBound = ZstdNative.GetFunction<GetBoundDelegate>(Resources.StringTable.GetString452());

		internal readonly FrameSizeDelegate GetFrameContentSize = ZstdNative.GetFunction<FrameSizeDelegate>(Resources.StringTable.GetString453());

		internal readonly ReadFrameHeaderDelegate ReadFrameHeader = ZstdNative.GetFunction<ReadFrameHeaderDelegate>(Resources.StringTable.GetString454());

		private readonly IsErrorDelegate isError = ZstdNative.GetFunction<IsErrorDelegate>(Resources.StringTable.GetString455());

		private readonly GetErrorNameDelegate getErrorName = ZstdNative.GetFunction<GetErrorNameDelegate>(Resources.StringTable.GetString456());
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint FreeContextDelegate(nint context);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint LoadDictionaryDelegate(nint context, nint dictionary, nuint size);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint GetBoundDelegate(nuint size);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint ReadFrameHeaderDelegate(out FrameHeader header, nint source, nuint size);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint GetErrorNameDelegate(nuint code);

	/// <summary>
	/// Filled by the native header reader through an out parameter, so field order and widths must
	/// stay as declared.
	/// </summary>
	private struct FrameHeader
	{
		internal ulong ContentSize;

		internal ulong WindowSize;

		internal uint DictionaryId;

		internal uint ReservedFlags;

		internal uint ChecksumFlag;

		internal uint ReservedBits;

		internal uint BlockFlag;

		internal uint BlockSize;

		internal uint ErrorFlag;
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint CreateContextDelegate();

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint SetParameterDelegate(nint context, int parameter, int value);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint CompressDelegate(nint context, nint destination, nuint destinationSize, nint source, nuint sourceSize);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint FrameSizeDelegate(nint source, nuint size);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate uint IsErrorDelegate(nuint code);
}
