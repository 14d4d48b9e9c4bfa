/*
 * Loads per-car setup range profiles from JSON resources embedded in the assembly and checks a
 * game install against recorded SHA-256 hashes. LoadF2 and LoadKnownProfiles parse resources
 * through the private constructor, which turns each field entry into a PistaSetupRange keyed by
 * its id. PistaSetupRange.Accepts then tests a candidate value against that field's limits or
 * options, and VerifyGameRoot uses the profile's SourceHashes to decide whether the game files
 * match.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SeldeVel.Shared.Setups;

public sealed class PistaSetupRangeProfile
{
	public string CarId { get; }
	public IReadOnlyDictionary<string, PistaSetupRange> Fields { get; }
	public IReadOnlyDictionary<string, string> SourceHashes { get; }
	private PistaSetupRangeProfile(JsonElement sources, JsonElement car)
	{
		// Keys are paths under the game's PISTAMotorsport_Data folder and values are the expected
		// hex digests that VerifyGameRoot compares against.
		SourceHashes = sources.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
		CarId = car.GetProperty("carId").GetString()!;
		// Field ids compare ordinally, and a duplicate id makes ToDictionary throw.
		Fields = car.GetProperty("fields").EnumerateArray().Select(f =>
		{
			var kind = f.GetProperty("kind").GetString()!;
			// For "ratio-choice" fields the option value is the ratio times 1000, rounded, so
			// 0.2857 becomes 286; other kinds use the option's index.
			var opts = new List<(double Value, string Text)>(); if (f.TryGetProperty("options", out var o)) foreach (var x in o.EnumerateArray()) opts.Add((kind == "ratio-choice" ? Math.Round(x.GetProperty("ratio").GetDouble() * 1000) : x.GetProperty("index").GetDouble(), x.GetProperty("label").GetString()!));
			// Absent keys fall back to 0 for minimum and maximum and to 1 for step and display
			// divisor.
			double numberOr(string key, double fallback) => f.TryGetProperty(key, out var v) ? v.GetDouble() : fallback;
			return new PistaSetupRange(f.GetProperty("id").GetString()!, kind, numberOr("minimum", 0), numberOr("maximum", 0), numberOr("step", 1), numberOr("displayDivisor", 1), opts);
		}).ToDictionary(f => f.Id, StringComparer.Ordinal);
	}
	public static PistaSetupRangeProfile LoadF2() => LoadResource("Pista.F2.Ranges.json");
	public static IReadOnlyDictionary<string, PistaSetupRangeProfile> LoadKnownProfiles()
	{
		var list = new List<PistaSetupRangeProfile> { LoadF2(), LoadResource("Pista.Virtus.Ranges.json") };
		using var stream = typeof(PistaSetupRangeProfile).Assembly.GetManifestResourceStream("Pista.Additional.Ranges.json")!;
		using var doc = JsonDocument.Parse(stream);
		var sources = doc.RootElement.GetProperty("sourceHashes");
		// Every car in the additional resource shares that file's single sourceHashes object.
		foreach (var car in doc.RootElement.GetProperty("cars").EnumerateArray()) list.Add(new PistaSetupRangeProfile(sources, car));
		// A CarId that appears in more than one resource makes ToDictionary throw
		// ArgumentException.
		return list.ToDictionary(p => p.CarId, StringComparer.Ordinal);
	}
	private static PistaSetupRangeProfile LoadResource(string resource)
	{
		using var stream = typeof(PistaSetupRangeProfile).Assembly.GetManifestResourceStream(resource)!;
		using var doc = JsonDocument.Parse(stream);
		return new PistaSetupRangeProfile(doc.RootElement.GetProperty("sourceHashes"), doc.RootElement.GetProperty("car"));
	}
	public bool VerifyGameRoot(string gameRoot)
	{
		try
		{
			var stable = new List<(string Path, long Length, DateTime LastWrite)>();
			foreach (var (relative, hash) in SourceHashes)
			{
				var path = Path.Combine(gameRoot, "PISTAMotorsport_Data", relative);
				var before = new FileInfo(path);
				// Length and write time are recorded before hashing, so the final check can detect
				// a file that changed after it was hashed.
				stable.Add((path, before.Length, before.LastWriteTimeUtc));
				using var stream = File.OpenRead(path);
				// The hex comparison ignores case, and the first mismatch returns false without
				// reading the remaining files.
				if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase)) return false;
			}
			// With an empty SourceHashes this yields true.
			return stable.All(f => { var info = new FileInfo(f.Path); return info.Exists && info.Length == f.Length && info.LastWriteTimeUtc == f.LastWrite; });
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// A missing file raises FileNotFoundException, which is an IOException, so it also
			// ends here.
			return false;
		}
	}
}
public sealed record PistaSetupRange(string Id, string Kind, double Minimum, double Maximum, double Step, double DisplayDivisor, IReadOnlyList<(double Value, string Label)> Options)
{
	/// <summary>
	/// With options, a value is accepted only within 1e-6 of an option value, and NaN or infinity
	/// never matches. Without options, the value must be finite and within Minimum..Maximum
	/// inclusive.
	/// </summary>
	public bool Accepts(double value) => double.IsFinite(value) && Options.Count == 0
		? value >= Minimum && value <= Maximum
		: Options.Any(o => Math.Abs(o.Value - value) < 1e-6);
}
