// net48 only: the small .NET Core statics the library calls, as C# 14 extension members on the
// framework's own types, so the calls read as they do on net10.0.
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace System
{
    /// <summary>
    /// Each extension block adds a member to a framework type, static except on IncrementalHash, so
    /// shared code such as Math.Log2 or BitOperations.LeadingZeroCount compiles unchanged; most
    /// forward to an older framework call, copying spans into arrays where the older API takes
    /// arrays.
    /// </summary>
    internal static class Net48Extensions
    {
        extension(Math)
        {
            public static double Log2(double x) => Math.Log(x, 2);
        }

        extension(BitOperations)
        {
            // The uint is widened to 64 bits, whose top 32 are zero, so 32 is taken off: 1u gives
            // 63 − 32 = 31, and 0u gives 64 − 32 = 32.
            public static int LeadingZeroCount(uint value) => LeadingZeros(value) - 32;

            public static int LeadingZeroCount(ulong value) => LeadingZeros(value);
        }

        /// <summary>
        /// A binary search over halves: each step tests whether the top shift bits are zero and, if
        /// so, counts them and shifts them out. For 1 every step from 32 down to 1 finds zeros,
        /// giving 32+16+8+4+2+1 = 63.
        /// </summary>
        private static int LeadingZeros(ulong value)
        {
            // Handled apart because the loop can count at most 63.
            if (value == 0) return 64;
            int count = 0;
            for (int shift = 32; shift > 0; shift >>= 1)
            {
                if (value >> (64 - shift) == 0)
                {
                    count += shift;
                    value <<= shift;
                }
            }
            return count;
        }

        extension(Path)
        {
            // On Unix only a leading slash qualifies; elsewhere two leading separators, or a drive
            // letter, colon and separator, do: "C:\x" is fully qualified, but "C:x" and "\x" are
            // not.
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]) ||
                  path.Length >= 3 && path[1] == Path.VolumeSeparatorChar && IsSeparator(path[2]);
        }

        private static bool IsSeparator(char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;

        extension(Marshal)
        {
            public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
        }

        extension(FileAttributes)
        {
            public static FileAttributes None => 0;
        }

        extension(nint)
        {
            public static int Size => IntPtr.Size;
        }

        extension(Rfc2898DeriveBytes)
        {
            public static void Pbkdf2(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, Span<byte> destination, int iterations, HashAlgorithmName hashAlgorithm)
            {
                using var pbkdf2 = new Rfc2898DeriveBytes(password.ToArray(), salt.ToArray(), iterations, hashAlgorithm);
                // The derived key is exactly as long as the destination, and the intermediate
                // array is zeroed once copied so only the destination keeps the key.
                byte[] key = pbkdf2.GetBytes(destination.Length);
                key.CopyTo(destination);
                CryptographicOperations.ZeroMemory(key);
            }
        }

        extension(IncrementalHash hash)
        {
            // The span is copied into a new array because the framework's AppendData takes only
            // arrays.
            public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
        }

        extension(GC)
        {
            // Only the total memory is carried; none of the other GCMemoryInfo values are filled
            // in.
            public static GCMemoryInfo GetGCMemoryInfo() => new(GCMemoryInfo.ReadTotalMemory());
        }
    }

    // Only the total memory that the worker count is sized from: /proc/meminfo where there is one, else 0.
    internal readonly struct GCMemoryInfo(long totalAvailableMemoryBytes)
    {
        public long TotalAvailableMemoryBytes { get; } = totalAvailableMemoryBytes;

        internal static long ReadTotalMemory()
        {
            try
            {
                string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
                // A line such as "MemTotal: 16384 kB" splits on whitespace into three fields; the
                // second counts kibibytes, so this returns 16,777,216 bytes.
                return long.Parse(line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
            {
                // A missing /proc/meminfo, as on Windows, ends here as an IOException, and a file
                // without a MemTotal line as the InvalidOperationException that First throws.
                return 0;
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // The compiler lowers a range on an array, x[..n], to this method, which net48 lacks.
    internal static class RuntimeHelpers
    {
        /// <summary>
        /// For a 5-element array and 1..3, GetOffsetAndLength gives offset 1 and length 2, so
        /// elements 1 and 2 are copied into a new array; a range outside the array throws there
        /// before anything is copied.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            (int offset, int length) = range.GetOffsetAndLength(array.Length);
            T[] result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
