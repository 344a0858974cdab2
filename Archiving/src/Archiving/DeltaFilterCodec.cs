/*
 * Reversibly transforms payloads of 4- or 8-byte little-endian words so Brotli compresses them
 * better. Each word is replaced by its delta, second difference or XOR against an earlier word,
 * the delta forms are zigzag-coded, and the result is laid out as byte planes. EncodeBest samples
 * the input, picks a word alignment per width with BestPhase, ranks candidates by FilteredEntropy,
 * then confirms the top three by real Brotli lengths before applying the winner to the whole
 * input. The winner is named by an id string, which Encode and Decode parse through TryParseId to
 * reapply or undo the filter.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using Resources;

namespace Archiving;

// Byte-level transforms of float payloads. Separate streams of sign+exponent and mantissa
// bytes compress noticeably better than the interleaved form even under Brotli.
// Heuristics are deliberately conservative - a blunder costs container size, not correctness.
internal static class DeltaFilterCodec
{
	/// <summary>
	/// Delta subtracts the word Lag positions back; Delta2 also subtracts the previous step's
	/// difference, so a linear run gives zero; Xor combines bitwise and is not zigzag-coded.
	/// </summary>
	enum Operation
	{
		Delta,
		Delta2,
		Xor
	}

	/// <summary>
	/// Width is bytes per word, Lag counts words back, Phase is the number of leading bytes left
	/// untouched; a default instance has Width 0, which EncodeBest reads as no winner.
	/// </summary>
	readonly record struct FilterParameters(int Width, int Lag, Operation Op, int Phase)
	{
		/// <summary>
		/// Field order matches what TryParseId reads back: operation, width, lag, phase.
		/// </summary>
		internal string Id => $"{StringTable.GetString457()}{(Op == Operation.Delta ? StringTable.GetString261() : Op == Operation.Delta2 ? StringTable.GetString262() : StringTable.GetString263())}{StringTable.GetString458()}{Width}{StringTable.GetString458()}{Lag}{StringTable.GetString458()}{Phase}";
	}

	/// <summary>
	/// 1048576-byte cap shared by EncodeBest, Encode and Decode.
	/// </summary>
	const int MaxSniffLength = 1 << 20;

	// Returns null when no candidate clearly beats the plain and byte-delta baselines.
	internal static (byte[] Bytes, string Id)? EncodeBest(byte[] input)
	{
		// Also guarantees BestPhase and FilteredEntropy at least 127 words at width 8.
		if (input.Length < 1024)
			return null;
		if (input.Length > MaxSniffLength)
			throw new ArgumentOutOfRangeException(StringTable.GetString254());

		byte[] sample = Sample(input);
		int printable = 0;
		foreach (byte b in sample)
			if (b is >= 32 and <= 126 or 9 or 10 or 13)
				printable++;
		// Mostly-text samples are left unfiltered; for a 16384-byte sample, 14746 or more
		// printable, tab, LF or CR bytes are enough.
		if (printable >= sample.Length * 0.9)
			return null;

		// Bits per byte of the raw sample; a candidate qualifies only if its mean plane entropy is
		// more than 0.2 below, e.g. raw 7.5 needs under 7.3.
		double rawEntropy = Entropy(sample);

		List<(FilterParameters Candidate, double Entropy)> judged = new();
		foreach (int width in new[] { 4, 8 })
		{
			// The phase is computed once per width and shared by every operation and lag at that
			// width, so all candidates of one width use the same phase.
			int phase = BestPhase(sample, width);
			// 18 candidates in all, 2 widths by 3 operations by 3 lags, each scored on the sample
			// only.
			foreach (Operation op in Enum.GetValues<Operation>())
				foreach (int lag in new[] { 1, 2, 4 })
				{
					FilterParameters candidate = new(width, lag, op, phase);
					double entropy = FilteredEntropy(sample, candidate);
					if (entropy < rawEntropy - 0.2)
						judged.Add((candidate, entropy));
				}
		}

		if (judged.Count == 0)
			return null;

		// The entropy judgment is an estimate - the three best-ranked candidates are compressed for
		// real, and the winner must beat the plain and byte-delta baselines by a clear margin.
		byte[] scratch = ArrayPool<byte>.Shared.Rent(sample.Length);
		try
		{
			// The rented array may be longer than asked, so work stays in a sample-sized span;
			// ByteDelta and Apply both write every byte of it, so reuse across candidates leaves
			// nothing stale.
			Span<byte> scratchSpan = scratch.AsSpan(0, sample.Length);
			// The baseline is the smallest Brotli length among the raw sample and its byte deltas
			// at lags 4 and 8.
			int baseline = CompressedLength(sample);
			ByteDelta(sample, scratchSpan, 4);
			baseline = Math.Min(baseline, CompressedLength(scratchSpan));
			ByteDelta(sample, scratchSpan, 8);
			baseline = Math.Min(baseline, CompressedLength(scratchSpan));
			FilterParameters winner = default;
			int best = baseline;
			// OrderBy is stable, so candidates tied on entropy, width and lag keep the loop's
			// order of operations.
			foreach ((var cand, double _) in judged.OrderBy(f => f.Entropy).ThenBy(f => f.Candidate.Width).ThenBy(f => f.Candidate.Lag).Take(3))
			{
				Apply(sample, scratchSpan, cand);
				int length = CompressedLength(scratchSpan);
				// Each candidate must beat the current best by more than 24 bytes; with best 9000,
				// a length of 8975 wins but 8976 does not.
				if (length + 24 < best)
				{
					best = length;
					winner = cand;
				}
			}

			// Even a winner is rejected unless best plus 24 falls below 92% of the baseline;
			// baseline 10000 requires best under 9176.
			if (winner.Width == 0 || best + 24 >= baseline * 0.92)
				return null;

			// Parameters judged on the sample are applied to the whole input; Sample keeps slice
			// starts on multiples of 8, so the phase marks the same word boundaries.
			return (Apply(input, winner), winner.Id);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(scratch);
		}
	}

	internal static bool IsValidFilterId(string id)
	{
		return TryParseId(id, out _);
	}

	internal static byte[] Encode(byte[] input, string id)
	{
		// Reapplies a filter already named by an id; an unparsable id is reported as
		// InvalidDataException.
		if (!TryParseId(id, out FilterParameters cand))
			throw new InvalidDataException();
		if (input.Length > MaxSniffLength)
			throw new ArgumentOutOfRangeException(StringTable.GetString254());

		return Apply(input, cand);
	}

	internal static byte[] Decode(byte[] input, string id)
	{
		// Both a malformed id and oversized input are reported as corrupt data.
		if (!TryParseId(id, out FilterParameters cand) || input.Length > MaxSniffLength)
			throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString255(), StringTable.GetString256()));

		// Restores interleaved word order first; head and tail bytes pass through unchanged, and
		// words before Lag were stored raw, so the loop starts at Lag.
		byte[] result = Unshuffle(input, cand);
		int channels = Math.Max(0, (result.Length - cand.Phase) / cand.Width);
		// Words are restored in increasing order, so back and older read values already decoded in
		// earlier iterations.
		for (int i = cand.Lag; i < channels; i++)
		{
			int position = cand.Phase + i * cand.Width;
			if (cand.Width == 4)
			{
				uint value = BinaryPrimitives.ReadUInt32LittleEndian(result.AsSpan(position));
				uint back = BinaryPrimitives.ReadUInt32LittleEndian(result.AsSpan(position - cand.Lag * 4));
				uint stored;
				if (cand.Op == Operation.Xor)
				{
					stored = value ^ back;
				}
				else
				{
					value = (value >> 1) ^ (uint)-(int)(value & 1); // inverse of ZigZag, wraps like the encoder
					// Adding back minus older turns the second difference into a first difference:
					// with words 10, 20, 31 and lag 1, stored 2 unzigzags to 1, plus 10 gives 11,
					// plus 20 gives 31.
					if (cand.Op == Operation.Delta2 && i >= cand.Lag * 2)
					{
						uint older = BinaryPrimitives.ReadUInt32LittleEndian(result.AsSpan(position - cand.Lag * 8));
						value += back - older;
					}

					stored = value + back;
				}

				BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(position), stored);
			}
			else
			{
				// Same reconstruction with 64-bit words; lag offsets double because each word is 8
				// bytes.
				ulong value = BinaryPrimitives.ReadUInt64LittleEndian(result.AsSpan(position));
				ulong back = BinaryPrimitives.ReadUInt64LittleEndian(result.AsSpan(position - cand.Lag * 8));
				ulong stored;
				if (cand.Op == Operation.Xor)
				{
					stored = value ^ back;
				}
				else
				{
					value = (value >> 1) ^ (ulong)-(long)(value & 1);
					if (cand.Op == Operation.Delta2 && i >= cand.Lag * 2)
					{
						ulong older = BinaryPrimitives.ReadUInt64LittleEndian(result.AsSpan(position - cand.Lag * 16));
						value += back - older;
					}

					stored = back + value;
				}

				BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(position), stored);
			}
		}

		return result;
	}

	static byte[] Apply(ReadOnlySpan<byte> input, FilterParameters cand)
	{
		byte[] output = new byte[input.Length];
		Apply(input, output, cand);
		return output;
	}

	static byte[] Unshuffle(ReadOnlySpan<byte> input, FilterParameters cand)
	{
		// The copy keeps the head and the tail; only the plane region is rewritten. With Phase 1,
		// Width 4 and 2 words, input byte 1 + 2w + c moves to 1 + 4c + w.
		byte[] output = input.ToArray();
		int channels = Math.Max(0, (input.Length - cand.Phase) / cand.Width);
		for (int w = 0; w < cand.Width; w++)
			for (int c = 0; c < channels; c++)
				output[cand.Phase + c * cand.Width + w] = input[cand.Phase + w * channels + c];
		return output;
	}

	static bool TryParseId(string? id, out FilterParameters cand)
	{
		cand = default;
		// The whole id must be 12 or 13 characters, and splitting on '-' must give exactly five
		// fields.
		if (id is null || id.Length is < 12 or > 13)
			return false;
		string[] parts = id.Split('-');
		// Width and lag are accepted only as the string-table values listed here, so other digits
		// never reach Apply or Decode.
		if (parts.Length != 5 || parts[0] != StringTable.GetString257() ||
			(parts[2] != StringTable.GetString258() && parts[2] != StringTable.GetString259()) ||
			(parts[3] != StringTable.GetString62() && parts[3] != StringTable.GetString260() && parts[3] != StringTable.GetString258()) || parts[4].Length != 1)
			return false;

		Operation op;
		if (parts[1] == StringTable.GetString261())
			op = Operation.Delta;
		else if (parts[1] == StringTable.GetString262())
			op = Operation.Delta2;
		else if (parts[1] == StringTable.GetString263())
			op = Operation.Xor;
		else
			return false;

		// Every field is a single digit. Phase must lie in [0, Width) to match what BestPhase can
		// produce.
		int width = parts[2][0] - '0', lag = parts[3][0] - '0', phase = parts[4][0] - '0';
		// A character below '0' gives a negative phase and is rejected here as well.
		if (phase < 0 || phase >= width)
			return false;

		cand = new FilterParameters(width, lag, op, phase);
		return true;
	}

	// Four evenly spaced 4 KiB slices, aligned to 8 bytes, stand in for larger inputs.
	static byte[] Sample(ReadOnlySpan<byte> input)
	{
		if (input.Length <= 16384)
			return input.ToArray();

		byte[] sample = new byte[16384];
		for (int i = 0; i < 4; i++)
		{
			// Starts spread from 0 to Length - 4096 and round down to a multiple of 8; for length
			// 20000 they are 0, 5296, 10600 and 15904, the last slice ending at the input's end.
			int start = (int)((input.Length - 4096) * (long)i / 3);
			start -= start % 8;
			input.Slice(start, 4096).CopyTo(sample.AsSpan(i * 4096));
		}

		return sample;
	}

	// Picks the word alignment whose second differences have the smallest mean zigzag bit cost.
	static int BestPhase(ReadOnlySpan<byte> sample, int width)
	{
		// Ties keep the lower offset, since only a strictly smaller cost replaces the best.
		int best = 0;
		double bestCost = double.MaxValue;
		for (int offset = 0; offset < width; offset++)
		{
			ReadOnlySpan<byte> frame = sample.Slice(offset);
			int count = frame.Length / width;
			long bits = 0;
			if (width == 4)
			{
				uint older = BinaryPrimitives.ReadUInt32LittleEndian(frame);
				uint prior = BinaryPrimitives.ReadUInt32LittleEndian(frame[4..]);
				for (int i = 2; i < count; i++)
				{
					uint current = BinaryPrimitives.ReadUInt32LittleEndian(frame[(i * 4)..]);
					// Wraps like Apply's Delta2: words 10, 20, 30 give 0 and cost 0 bits, while
					// 10, 20, 31 give 1, zigzag 2, costing 2 bits.
					uint delta2 = current - prior - prior + older;
					uint zigzag = (delta2 << 1) ^ (uint)((int)delta2 >> 31);
					bits += 32 - BitOperations.LeadingZeroCount(zigzag);
					older = prior;
					prior = current;
				}
			}
			else
			{
				ulong older = BinaryPrimitives.ReadUInt64LittleEndian(frame);
				ulong prior = BinaryPrimitives.ReadUInt64LittleEndian(frame[8..]);
				for (int i = 2; i < count; i++)
				{
					ulong current = BinaryPrimitives.ReadUInt64LittleEndian(frame[(i * 8)..]);
					ulong delta2 = current - prior - prior + older;
					ulong zigzag = (delta2 << 1) ^ (ulong)((long)delta2 >> 63);
					bits += 64 - BitOperations.LeadingZeroCount(zigzag);
					older = prior;
					prior = current;
				}
			}

			// The first two words only prime older and prior, hence count - 2.
			double cost = (double)bits / (count - 2);
			if (cost < bestCost)
			{
				bestCost = cost;
				best = offset;
			}
		}

		return best;
	}

	static double Entropy(ReadOnlySpan<byte> data)
	{
		Span<int> counts = stackalloc int[256];
		counts.Clear();
		foreach (byte b in data)
			counts[b]++;
		// Ranges from 0 for a single repeated byte to 8 for an even spread over all 256 values.
		return Entropy(counts, data.Length);
	}

	static double Entropy(ReadOnlySpan<int> counts, int total)
	{
		double bits = 0;
		foreach (int c in counts)
			if (c > 0)
			{
				double p = c / (double)total;
				bits -= p * Math.Log2(p);
			}
		return bits;
	}

	static int CompressedLength(ReadOnlySpan<byte> data)
	{
		// Capacity is Brotli's worst-case bound, so failure means an encoder error; quality 4 and
		// window 22 are used for every measurement, keeping lengths comparable.
		int capacity = BrotliEncoder.GetMaxCompressedLength(data.Length);
		byte[] destination = ArrayPool<byte>.Shared.Rent(capacity);
		try
		{
			if (!BrotliEncoder.TryCompress(data, destination.AsSpan(0, capacity), out int written, 4, 22))
				throw new InvalidOperationException();
			return written;
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(destination);
		}
	}

	// Plain byte-wise delta against the byte lag positions back; a baseline for the word filters.
	static void ByteDelta(ReadOnlySpan<byte> input, Span<byte> output, int lag)
	{
		// The first lag bytes stay as copied; later bytes are differences mod 256, so 3 after 250
		// becomes 9.
		input.CopyTo(output);
		for (int i = lag; i < input.Length; i++)
			output[i] = (byte)(input[i] - input[i - lag]);
	}

	// Mean byte-plane entropy of the filtered words, as Apply would emit them for the candidate.
	static double FilteredEntropy(ReadOnlySpan<byte> input, FilterParameters cand)
	{
		// Eight planes of 256 counters cover width 8; plane b counts byte b of each transformed
		// word.
		Span<int> counts = stackalloc int[2048];
		counts.Clear();
		int channels = (input.Length - cand.Phase) / cand.Width;
		for (int i = 0; i < channels; i++)
		{
			int position = cand.Phase + i * cand.Width;
			if (cand.Width == 4)
			{
				uint value = BinaryPrimitives.ReadUInt32LittleEndian(input[position..]);
				// Mirrors Apply, including raw first Lag words and plain delta before 2·Lag, so
				// the estimate matches the emitted planes.
				if (i >= cand.Lag)
				{
					uint back = BinaryPrimitives.ReadUInt32LittleEndian(input[(position - cand.Lag * 4)..]);
					if (cand.Op == Operation.Xor)
					{
						value ^= back;
					}
					else
					{
						value -= back;
						if (cand.Op == Operation.Delta2 && i >= cand.Lag * 2)
						{
							uint older = BinaryPrimitives.ReadUInt32LittleEndian(input[(position - cand.Lag * 8)..]);
							value -= back - older;
						}

						value = (value << 1) ^ (uint)((int)value >> 31);
					}
				}

				for (int b = 0; b < 4; b++)
					counts[b * 256 + (byte)(value >> (b * 8))]++;
			}
			else
			{
				ulong value = BinaryPrimitives.ReadUInt64LittleEndian(input[position..]);
				if (i >= cand.Lag)
				{
					ulong back = BinaryPrimitives.ReadUInt64LittleEndian(input[(position - cand.Lag * 8)..]);
					if (cand.Op == Operation.Xor)
					{
						value ^= back;
					}
					else
					{
						value -= back;
						if (cand.Op == Operation.Delta2 && i >= cand.Lag * 2)
						{
							ulong older = BinaryPrimitives.ReadUInt64LittleEndian(input[(position - cand.Lag * 16)..]);
							value -= back - older;
						}

						value = (value << 1) ^ (ulong)((long)value >> 63);
					}
				}

				for (int b = 0; b < 8; b++)
					counts[b * 256 + (byte)(value >> (b * 8))]++;
			}
		}

		double total = 0;
		for (int w = 0; w < cand.Width; w++)
			total += Entropy(counts.Slice(w * 256, 256), channels);
		return total / cand.Width;
	}

	// Delta or XOR against the word lag positions back, zigzag-coded, then split into byte planes.
	// The unaligned head and tail are copied unchanged.
	static void Apply(ReadOnlySpan<byte> input, Span<byte> output, FilterParameters cand)
	{
		int channels = Math.Max(0, (input.Length - cand.Phase) / cand.Width);
		// With length 1030, Phase 3 and Width 4 there are 256 words, a 3-byte head and a 3-byte
		// tail starting at 1027.
		int scalar = Math.Min(cand.Phase, input.Length);
		input[..scalar].CopyTo(output);
		int tail = scalar + channels * cand.Width;
		input[tail..].CopyTo(output[tail..]);
		for (int i = 0; i < channels; i++)
		{
			int position = cand.Phase + i * cand.Width;
			if (cand.Width == 4)
			{
				uint value = BinaryPrimitives.ReadUInt32LittleEndian(input[position..]);
				uint delta = value;
				// The first Lag words have no predecessor and are stored raw, without zigzag.
				if (i >= cand.Lag)
				{
					uint back = BinaryPrimitives.ReadUInt32LittleEndian(input[(position - cand.Lag * 4)..]);
					if (cand.Op == Operation.Xor)
					{
						delta = value ^ back;
					}
					else
					{
						delta = value - back;
						// Delta2 needs two earlier words, so words from Lag up to 2·Lag - 1 get a
						// plain delta.
						if (cand.Op == Operation.Delta2 && i >= cand.Lag * 2)
						{
							uint older = BinaryPrimitives.ReadUInt32LittleEndian(input[(position - cand.Lag * 8)..]);
							delta -= back - older;
						}

						// ZigZag maps -1 to 1 and 1 to 2, so small deltas leave the high byte
						// planes mostly zero.
						delta = (delta << 1) ^ (uint)((int)delta >> 31);
					}
				}

				// Byte b of word i goes to plane b at Phase + b·channels + i, keeping each plane
				// contiguous.
				for (int b = 0; b < 4; b++)
					output[cand.Phase + b * channels + i] = (byte)(delta >> (b * 8));
			}
			else
			{
				// Same as the 4-byte branch with 64-bit words and 8-byte lag steps.
				ulong value = BinaryPrimitives.ReadUInt64LittleEndian(input[position..]);
				ulong delta = value;
				if (i >= cand.Lag)
				{
					ulong back = BinaryPrimitives.ReadUInt64LittleEndian(input[(position - cand.Lag * 8)..]);
					if (cand.Op == Operation.Xor)
					{
						delta = value ^ back;
					}
					else
					{
						delta = value - back;
						if (cand.Op == Operation.Delta2 && i >= cand.Lag * 2)
						{
							ulong older = BinaryPrimitives.ReadUInt64LittleEndian(input[(position - cand.Lag * 16)..]);
							delta -= back - older;
						}

						delta = (delta << 1) ^ (ulong)((long)delta >> 63);
					}
				}

				for (int b = 0; b < 8; b++)
					output[cand.Phase + b * channels + i] = (byte)(delta >> (b * 8));
			}
		}
	}
}
