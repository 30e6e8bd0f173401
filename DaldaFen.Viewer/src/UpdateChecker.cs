/*
 * Parses release version strings and orders them, describes the fields of an update manifest, and
 * reports the running assembly's version as three parts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;


namespace DaldaFen.Viewer;

internal sealed record ReleaseVersion(Version Number, int? Candidate) : IComparable<ReleaseVersion>
{
	public static ReleaseVersion Parse(string value)
	{
		// Accepts "1.4.2" or "1.4.2-rc3" exactly; anything else, including null, gives null.
		var match = Regex.Match(value ?? "", @"\A([0-9]+\.[0-9]+\.[0-9]+)(?:-rc([0-9]+))?\z");
		if (!match.Success || !Version.TryParse(match.Groups[1].Value, out var number)) return null;
		if (!match.Groups[2].Success) return new ReleaseVersion(number, null);
		return int.TryParse(match.Groups[2].Value, out var candidate) ? new ReleaseVersion(number, candidate) : null;
	}
	public int CompareTo(ReleaseVersion other)
	{
		if (other is null) return 1;
		var result = Number.CompareTo(other.Number);
		if (result != 0) return result;
		if (Candidate == other.Candidate) return 0;
		// The numeric version decides first. At equal numbers a final release ranks above its
		// candidates, so 1.4.2 is above 1.4.2-rc3, and rc3 is above rc2.
		if (!Candidate.HasValue) return 1;
		return other.Candidate.HasValue ? Candidate.Value.CompareTo(other.Candidate.Value) : -1;
	}
}

internal sealed record UpdateManifest(
	string Version,
	string Installer,
	string Portable,
	string Sha256,
	long Size,
	string InstallerKind = null,
	string PortableExe = null,
	string PortableExeSha256 = null,
	long? PortableExeSize = null);

internal static class AppUpdates
{
	/// <summary>The running version, major.minor.patch.</summary>
	public static string? CurrentVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
}
