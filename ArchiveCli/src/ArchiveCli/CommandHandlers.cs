/*
 * Runs a command-line archive tool: Main picks a handler from the first argument and passes it the
 * remaining arguments. The handlers create, extract, verify and list archives through
 * ArchiveFacade and ArchiveHandle, print hardware and GPU details, or start a compression
 * benchmark. Usage errors are raised as CommandException through Require and end with exit code 2,
 * while other failures end with exit code 1. Passwords come from PasswordOption, either typed at a
 * masked prompt or read from a named environment variable, and both sources are capped at
 * MaxPasswordLength.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Jalrinix.Core;

namespace ArchiveCli {
	internal static class CommandHandlers {
		/// <summary>
		/// Caps both the masked-input buffer in ReadMaskedLine and a password read from an
		/// environment variable, so both sources reject anything longer than 1024 characters.
		/// </summary>
		private const int MaxPasswordLength = 1024;

		/// <summary>
		/// Rebuilt on every access. Version?.ToString(2) keeps only major.minor, and a missing
		/// version concatenates as an empty string.
		/// </summary>
		private static string Usage => Localizer.Localize(Text.StringTable.GetString70() + typeof(ArchiveFacade).Assembly.GetName().Version?.ToString(2) + Text.StringTable.GetString71(), Text.StringTable.GetString72() + typeof(ArchiveFacade).Assembly.GetName().Version?.ToString(2) + Text.StringTable.GetString73());

		/// <summary>
		/// Each message is built in two forms and both are handed to Localizer.Localize, so the
		/// culture is set first, before any message is produced.
		/// </summary>
		private static int Main(string[] args) {
			CultureHelper.SetCulture();
			try {
				Require(args.Length > 0, Usage);
				// Guarded patterns are used because the command names come from string-table
				// calls, not constants. An unknown command throws inside the switch expression and
				// is caught below as a usage error.
				Action<string[]> run = args[0] switch {
					var command when command == Text.StringTable.GetString74() => CreateArchive,
					var command when command == Text.StringTable.GetString75() => ExtractArchive,
					var command when command == Text.StringTable.GetString76() => VerifyArchive,
					var command when command == Text.StringTable.GetString77() => ListArchive,
					var command when command == Text.StringTable.GetString78() => ShowHardware,
					var command when command == Text.StringTable.GetString79() => RunBenchmarkCommand,
					_ => throw new CommandException(Localizer.Localize(Text.StringTable.GetString80() + args[0] + Text.StringTable.GetString53(), Text.StringTable.GetString81() + args[0] + Text.StringTable.GetString53())),
				};
				// The range drops the command name, so a bare command gives its handler an empty
				// array.
				run(args[1..]);
				return 0;
			} catch (CommandException exception) {
				Console.Error.WriteLine(exception.Message);
				return 2;
			} catch (Exception exception) when (exception is not OutOfMemoryException) {
				Console.Error.WriteLine(exception.Message);
				return 1;
			}
		}

		private static void ShowHardware(string[] args) {
			// Accepts either no arguments or exactly one specific option token, and that option
			// switches the output to JSON.
			Require(args.Length == 0 || args.Length == 1 && args[0] == Text.StringTable.GetString93(), Localizer.Localize(Text.StringTable.GetString94(), Text.StringTable.GetString95()));
			// Blocks on the async probe; GetAwaiter().GetResult() rethrows the original exception
			// rather than an AggregateException, so Main prints its own message.
			var info = HardwareProbe.CollectAsync().GetAwaiter().GetResult();
			if (args.Length == 1) {
				var options = new JsonSerializerOptions { WriteIndented = true };
				// Writes enum values such as the probe status as names instead of numbers.
				options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
				Console.WriteLine(JsonSerializer.Serialize(info, options));
				return;
			}
			Console.WriteLine(Localizer.Localize(Text.StringTable.GetString96(), Text.StringTable.GetString97()));
			Console.WriteLine(Localizer.Localize(Text.StringTable.GetString98(), Text.StringTable.GetString99()) + info.ActiveBackend); Console.WriteLine(info.AccelerationDetail);
			if (info.Adapters.Count == 0) Console.WriteLine(Localizer.Localize(Text.StringTable.GetString100(), Text.StringTable.GetString101()));
			foreach (var adapter in info.Adapters) {
				var header = Text.StringTable.GetString102() + adapter.Name + Text.StringTable.GetString17() + adapter.Vendor + (adapter.IsSoftware ? Text.StringTable.GetString104() : Text.StringTable.GetString103()) + Text.StringTable.GetString105();
				Console.WriteLine(header + Localizer.Localize(Text.StringTable.GetString106() + FormatGigabytes(adapter.DedicatedMemoryBytes) + Text.StringTable.GetString107() + FormatGigabytes(adapter.SharedMemoryBytes) + Text.StringTable.GetString108(), Text.StringTable.GetString109() + FormatGigabytes(adapter.DedicatedMemoryBytes) + Text.StringTable.GetString110() + FormatGigabytes(adapter.SharedMemoryBytes) + Text.StringTable.GetString108()));
			}
			// Maps the known failure statuses to messages; every other status falls to the last
			// arm.
			var cudaStatus = info.Cuda.Status switch {
				GpuProbeStatus.DriverMissing => Localizer.Localize(Text.StringTable.GetString111(), Text.StringTable.GetString112()),
				GpuProbeStatus.NoDevices => Localizer.Localize(Text.StringTable.GetString113(), Text.StringTable.GetString114()),
				GpuProbeStatus.UnsupportedPlatform => Localizer.Localize(Text.StringTable.GetString115(), Text.StringTable.GetString116()),
				GpuProbeStatus.Failed => Localizer.Localize(Text.StringTable.GetString117(), Text.StringTable.GetString118()),
				_ => Localizer.Localize(Text.StringTable.GetString119(), Text.StringTable.GetString120())
			};
			Console.WriteLine(Text.StringTable.GetString121() + cudaStatus);
			// Splits the packed driver number: 12040 gives 12040 / 1000 = 12 and 12040 % 1000 / 10
			// = 4, printed as 12 and 4 around the separator string.
			if (info.Cuda.DriverApiVersion is { } driverVersion) { Console.WriteLine(Localizer.Localize(Text.StringTable.GetString122() + (driverVersion / 1000) + Text.StringTable.GetString53() + (driverVersion % 1000 / 10), Text.StringTable.GetString123() + (driverVersion / 1000) + Text.StringTable.GetString53() + (driverVersion % 1000 / 10))); }
			foreach (var device in info.Cuda.Devices) {
				Console.WriteLine(Text.StringTable.GetString124() + device.Name + Text.StringTable.GetString125() + device.ComputeCapabilityMajor + Text.StringTable.GetString53() + device.ComputeCapabilityMinor + Text.StringTable.GetString17() + FormatGigabytes(device.TotalMemoryBytes) + Text.StringTable.GetString108() + (device.ComputeProhibited ? Localizer.Localize(Text.StringTable.GetString126(), Text.StringTable.GetString127()) : Text.StringTable.GetString103()));
			}
			// Printed only when the detail is non-null and non-empty.
			if (info.Cuda.Detail is { Length: > 0 } detail) Console.WriteLine(detail);
			foreach (var line in info.Diagnostics) Console.WriteLine(line);
		}

		/// <summary>
		/// Divides by 2^30 (1073741824), so 8589934592 bytes gives 8. The invariant culture keeps
		/// the decimal separator the same on every machine.
		/// </summary>
		private static string FormatGigabytes(ulong bytes) => (bytes / 1.073741824e+09).ToString(Text.StringTable.GetString128(), System.Globalization.CultureInfo.InvariantCulture);

		/// <summary>
		/// The first path is the archive to write and every later path is an input. The profile
		/// defaults to Small unless the profile option names another.
		/// </summary>
		private static void CreateArchive(string[] args) {
			var paths = new List<string>();
			var profile = CompressionProfile.Small;
			var password = new PasswordOption();
			for (var i = 0; i < args.Length; i++) {
				// Password options are tried first; TryParseOption advances i itself when the
				// option takes a value.
				if (password.TryParseOption(args, ref i))
					continue;
				if (args[i] == Text.StringTable.GetString129()) {
					// The index is advanced before the bounds check, so a profile option given
					// last is rejected. The value is matched case-insensitively after
					// ToLowerInvariant.
					Require(++i < args.Length, Localizer.Localize(Text.StringTable.GetString130(), Text.StringTable.GetString131()));
					profile = args[i].ToLowerInvariant() switch {
						var name when name == Text.StringTable.GetString132() => CompressionProfile.Fast,
						var name when name == Text.StringTable.GetString133() => CompressionProfile.Small,
						var name when name == Text.StringTable.GetString134() => CompressionProfile.Balanced,
						_ => throw new CommandException(Localizer.Localize(Text.StringTable.GetString135(), Text.StringTable.GetString136())),
					};
				} else {
					// Throws once any password option has been parsed, so every path must come
					// before the password option, although the profile option may still follow it.
					password.ValidateOption();
					// A positional argument starting with this prefix is rejected, so an unknown
					// option is never taken as a path.
					Require(!args[i].StartsWith(Text.StringTable.GetString137(), StringComparison.Ordinal), Localizer.Localize(Text.StringTable.GetString138() + args[i] + Text.StringTable.GetString53(), Text.StringTable.GetString139() + args[i] + Text.StringTable.GetString53()));
					paths.Add(args[i]);
				}
			}
			// Needs the archive path plus at least one input.
			Require(paths.Count >= 2, Localizer.Localize(Text.StringTable.GetString140(), Text.StringTable.GetString141()));
			// confirm: true makes a prompted password be typed twice when creating.
			var stats = ArchiveFacade.Create(paths[0], paths.Skip(1), profile, null, password.GetPasswordValue(confirm: true));
			Console.WriteLine(Localizer.Localize(Text.StringTable.GetString142() + Path.GetFullPath(paths[0]), Text.StringTable.GetString143() + Path.GetFullPath(paths[0])));
			Console.WriteLine(Localizer.Localize($"{stats.Files}{Text.StringTable.GetString18()}{stats.Directories}{Text.StringTable.GetString144()}{stats.UniqueBlocks}{Text.StringTable.GetString145()}", $"{stats.Files}{Text.StringTable.GetString21()}{stats.Directories}{Text.StringTable.GetString146()}{stats.UniqueBlocks}{Text.StringTable.GetString147()}"));
			Console.WriteLine(Localizer.Localize($"{Text.StringTable.GetString148()}{stats.OriginalBytes.ToString(Text.StringTable.GetString19())}{Text.StringTable.GetString149()}{stats.ArchiveBytes.ToString(Text.StringTable.GetString19())}{Text.StringTable.GetString150()}{(stats.ElapsedMilliseconds / 1000.0).ToString(Text.StringTable.GetString60())}{Text.StringTable.GetString151()}", $"{Text.StringTable.GetString152()}{stats.OriginalBytes.ToString(Text.StringTable.GetString19())}{Text.StringTable.GetString153()}{stats.ArchiveBytes.ToString(Text.StringTable.GetString19())}{Text.StringTable.GetString150()}{(stats.ElapsedMilliseconds / 1000.0).ToString(Text.StringTable.GetString60())}{Text.StringTable.GetString151()}"));
			// Guarded against division by zero. With 1000 original bytes and 250 archive bytes it
			// prints 25 and 75.
			if (stats.OriginalBytes > 0) Console.WriteLine(Localizer.Localize($"{Text.StringTable.GetString154()}{(100.0 * stats.ArchiveBytes / stats.OriginalBytes).ToString(Text.StringTable.GetString58())}{Text.StringTable.GetString155()}{(100.0 * (1 - (double)stats.ArchiveBytes / stats.OriginalBytes)).ToString(Text.StringTable.GetString58())}{Text.StringTable.GetString156()}", $"{Text.StringTable.GetString157()}{(100.0 * stats.ArchiveBytes / stats.OriginalBytes).ToString(Text.StringTable.GetString58())}{Text.StringTable.GetString158()}{(100.0 * (1 - (double)stats.ArchiveBytes / stats.OriginalBytes)).ToString(Text.StringTable.GetString58())}{Text.StringTable.GetString156()}"));
			Console.WriteLine(Localizer.Localize($"{Text.StringTable.GetString159()}{stats.ReusedBytes.ToString(Text.StringTable.GetString19())}{Text.StringTable.GetString20()}", $"{Text.StringTable.GetString160()}{stats.ReusedBytes.ToString(Text.StringTable.GetString19())}{Text.StringTable.GetString20()}"));
		}

		private static void ExtractArchive(string[] args) {
			// Uses the maximum-size limit, which defaults to ArchiveHandle.DefaultByteLimit unless
			// the option overrides it.
			var (paths, maximumSize, password) = ParseArguments(args);
			Require(paths.Count == 2, Localizer.Localize(Text.StringTable.GetString161(), Text.StringTable.GetString162()));
			// The using declaration disposes the handle even when extraction throws.
			using var archive = OpenArchive(paths[0], password);
			archive.ExtractAll(paths[1], maximumSize);
			Console.WriteLine(Localizer.Localize(Text.StringTable.GetString163() + Path.GetFullPath(paths[1]), Text.StringTable.GetString164() + Path.GetFullPath(paths[1])));
		}

		private static void VerifyArchive(string[] args) {
			var (paths, maximumSize, password) = ParseArguments(args);
			Require(paths.Count == 1, Localizer.Localize(Text.StringTable.GetString165(), Text.StringTable.GetString166()));
			using var archive = OpenArchive(paths[0], password);
			// Checks the archive against the same size limit that extraction would use.
			archive.Verify(maximumSize);
			Console.WriteLine(Localizer.Localize(Text.StringTable.GetString167(), Text.StringTable.GetString168()));
		}

		private static void ListArchive(string[] args) {
			// With includeMaximumSize false, the size-option token is not recognised and goes
			// through the positional-argument checks like any other argument.
			var (paths, _, password) = ParseArguments(args, includeMaximumSize: false);
			Require(paths.Count == 1, Localizer.Localize(Text.StringTable.GetString169(), Text.StringTable.GetString170()));
			using var archive = OpenArchive(paths[0], password);
			var manifest = archive.Manifest;
			Console.WriteLine(Localizer.Localize(Text.StringTable.GetString171() + manifest.Version + Text.StringTable.GetString172() + manifest.Profile, Text.StringTable.GetString171() + manifest.Version + Text.StringTable.GetString173() + manifest.Profile));
			foreach (var entry in manifest.Entries) {
				// Right-aligns sizes to 14 characters; a directory shows a fixed marker in place
				// of a length.
				Console.WriteLine((entry.IsDirectory ? Text.StringTable.GetString174() : entry.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).PadLeft(14) + Text.StringTable.GetString124() + entry.Path);
			}
			// Counts only non-directory entries as files, next to the number of blocks in the
			// manifest.
			Console.WriteLine(Localizer.Localize($"{manifest.Entries.Count(x => !x.IsDirectory)}{Text.StringTable.GetString18()}{manifest.Blocks.Count}{Text.StringTable.GetString145()}", $"{manifest.Entries.Count(x => !x.IsDirectory)}{Text.StringTable.GetString21()}{manifest.Blocks.Count}{Text.StringTable.GetString147()}"));
		}

		/// <summary>
		/// An explicit password option wins; otherwise the user is prompted only when
		/// ArchiveFacade.IsProtectedArchive(path) reports that the archive needs one, so unencrypted archives open
		/// without a prompt. No confirmation is asked when opening.
		/// </summary>
		private static ArchiveHandle OpenArchive(string path, PasswordOption passwordOption) { var password = passwordOption.GetPasswordValue(false); if (password is null && ArchiveFacade.IsProtectedArchive(path)) password = PromptPassword(false); return ArchiveFacade.OpenArchive(path, password); }

		/// <summary>
		/// Shared by extract, verify and list. It returns the positional paths, the byte limit and
		/// the password option still unresolved, because OpenArchive prompts only when the archive
		/// needs a password.
		/// </summary>
		private static (List<string> Paths, long MaximumSize, PasswordOption Password) ParseArguments(string[] args, bool includeMaximumSize = true) {
			var paths = new List<string>();
			var maximumSize = ArchiveHandle.DefaultByteLimit;
			var password = new PasswordOption();
			for (var i = 0; i < args.Length; i++) {
				if (password.TryParseOption(args, ref i)) continue;
				// NumberStyles.None rejects signs, whitespace and group separators, so "-5" or
				// "1,000" fails. Omitting the value also fails, because ++i runs before the bounds
				// check.
				if (includeMaximumSize && args[i] == Text.StringTable.GetString175()) { Require(++i < args.Length && long.TryParse(args[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out maximumSize) && maximumSize >= 0, Localizer.Localize(Text.StringTable.GetString176(), Text.StringTable.GetString177())); }
				else { password.ValidateOption(); Require(!args[i].StartsWith(Text.StringTable.GetString137(), StringComparison.Ordinal), Localizer.Localize(Text.StringTable.GetString138() + args[i] + Text.StringTable.GetString53(), Text.StringTable.GetString139() + args[i] + Text.StringTable.GetString53())); paths.Add(args[i]); }
			}
			return (paths, maximumSize, password);
		}

		/// <summary>
		/// ReadKey needs an interactive console, so redirected input is refused outright. An empty
		/// entry throws, with no retry. A confirmation mismatch prints a message and loops back to
		/// ask for both entries again.
		/// </summary>
		private static string PromptPassword(bool confirm) {
			Require(!Console.IsInputRedirected, Localizer.Localize(Text.StringTable.GetString178(), Text.StringTable.GetString179()));
			while (true) {
				var password = ReadMaskedLine(Text.StringTable.GetString180());
				Require(password.Length > 0, Localizer.Localize(Text.StringTable.GetString181(), Text.StringTable.GetString182()));
				if (!confirm || string.Equals(password, ReadMaskedLine(Localizer.Localize(Text.StringTable.GetString183(), Text.StringTable.GetString184())), StringComparison.Ordinal)) return password;
				Console.Error.WriteLine(Localizer.Localize(Text.StringTable.GetString185(), Text.StringTable.GetString186()));
			}
		}

		/// <summary>
		/// The prompt and the masking stars go to standard error, which keeps standard output free
		/// for command results.
		/// </summary>
		private static string ReadMaskedLine(string prompt) {
			var buffer = new char[MaxPasswordLength];
			var length = 0;
			Console.Error.Write(prompt);
			try {
				while (true) {
					// intercept: true stops the typed key from echoing to the console.
					var key = Console.ReadKey(intercept: true);
					if (key.Key == ConsoleKey.Enter) {
						Console.Error.WriteLine();
						return new string(buffer, 0, length);
					} else if (key.Key == ConsoleKey.Escape) {
						Console.Error.WriteLine();
						throw new OperationCanceledException();
					} else if (key.Key == ConsoleKey.Backspace) {
						if (length > 0) {
							// Zeroes the removed character and writes an erase sequence so the
							// star disappears.
							buffer[--length] = '\0';
							Console.Error.Write(Text.StringTable.GetString187());
						}
					} else if (!char.IsControl(key.KeyChar)) {
						// Reaching 1024 characters aborts the read instead of truncating the
						// password.
						if (length == buffer.Length) {
							Console.Error.WriteLine();
							throw new CommandException(Localizer.Localize(Text.StringTable.GetString188(), Text.StringTable.GetString189()));
						}
						buffer[length++] = key.KeyChar;
						Console.Error.Write('*');
					}
				}
			} finally {
				// Runs on every exit path. The returned string was already copied from the buffer,
				// so clearing only wipes the array.
				buffer.AsSpan().Clear();
			}
		}

		private static void RunBenchmarkCommand(string[] args) {
			// Takes either a single argument, or that argument followed by one specific option and
			// its value.
			Require(args.Length is 1 or 3, Localizer.Localize(Text.StringTable.GetString190(), Text.StringTable.GetString191()));
			string optionValue = null;
			if (args.Length == 3) {
				Require(args[1] == Text.StringTable.GetString192(), Localizer.Localize(Text.StringTable.GetString193(), Text.StringTable.GetString194()));
				optionValue = args[2];
			}
			CompressionBenchmark.RunBenchmark(args[0], optionValue);
		}

		/// <summary>
		/// Every user-facing validation goes through here, so these failures exit with code 2.
		/// </summary>
		private static void Require(bool condition, string message) { if (!condition) throw new CommandException(message); }

		/// <summary>
		/// Holds at most one password source for a single command line: a prompt request or an
		/// environment variable name, never both.
		/// </summary>
		private sealed class PasswordOption {
			private bool promptRequested;
			private string environmentVariable;
			internal bool TryParseOption(string[] args, ref int index) {
				var arg = args[index];
				// Any argument with this prefix counts as a password option and must then equal
				// exactly one of its two accepted forms.
				if (!arg.StartsWith(Text.StringTable.GetString209(), StringComparison.Ordinal)) return false;
				Require(arg == Text.StringTable.GetString209() || arg == Text.StringTable.GetString210(), Localizer.Localize(Text.StringTable.GetString211(), Text.StringTable.GetString212()));
				// A second password option of either kind is rejected.
				Require(!promptRequested && environmentVariable is null, Localizer.Localize(Text.StringTable.GetString213(), Text.StringTable.GetString214()));
				// The second form consumes the next argument as a variable name, which must pass
				// IsValidVariableName.
				if (arg == Text.StringTable.GetString209()) { promptRequested = true; } else { Require(++index < args.Length && IsValidVariableName(args[index]), Localizer.Localize(Text.StringTable.GetString215(), Text.StringTable.GetString216())); environmentVariable = args[index]; }
				return true;
			}
			internal void ValidateOption() => Require(!promptRequested && environmentVariable is null, Localizer.Localize(Text.StringTable.GetString217(), Text.StringTable.GetString218()));
			/// <summary>
			/// Returns null when no password option was given. An environment variable that is
			/// unset or empty, or longer than 1024 characters, is a usage error.
			/// </summary>
			internal string GetPasswordValue(bool confirm) {
				if (environmentVariable is not null) { var value = Environment.GetEnvironmentVariable(environmentVariable); Require(!string.IsNullOrEmpty(value), Localizer.Localize(Text.StringTable.GetString219(), Text.StringTable.GetString220())); Require(value.Length <= MaxPasswordLength, Localizer.Localize(Text.StringTable.GetString188(), Text.StringTable.GetString189())); return value; }
				return !promptRequested ? null : PromptPassword(confirm);
			}
			/// <summary>
			/// The first character must be an ASCII letter or underscore and the rest letters,
			/// digits or underscores, so "_A1" passes while "1A" and an empty name fail.
			/// </summary>
			private static bool IsValidVariableName(string name) => name.Length > 0 && char.IsAsciiLetter(name[0]) || name.Length > 0 && name[0] == '_'
				? name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
				: false;
		}
		/// <summary>
		/// Marks usage errors so that Main can tell them apart from other failures and return exit
		/// code 2.
		/// </summary>
		private sealed class CommandException : Exception {
			public CommandException(string message) : base(message) {}
		}
	}
}
