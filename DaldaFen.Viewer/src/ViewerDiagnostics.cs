/*
 * Writes error reports and structured event lines into a logs folder under local app data. Write
 * produces a plain-text report for one failure and returns where it landed. ErrorLogService
 * appends a JSON line for each named event to one shared file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Net.NetworkInformation;


namespace DaldaFen.Viewer;

internal static class ViewerDiagnostics
{
	/// <summary>
	/// Each call writes a new file named with the current Unix milliseconds and overwrites
	/// viewer-latest-error.log with the same content. If any step fails, it falls back to one fixed
	/// file in the temp folder and returns that path even when that write also fails.
	/// </summary>
	public static string Write(string context, Exception? exception = null)
	{
		var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP", "logs");
		// A null exception leaves the report body empty after the header lines.
		var content = $"timestampUnixMs={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}\ncontext={context}\nprocess={Environment.ProcessPath}\nos={Environment.OSVersion}\n\n{exception}";
		try
		{
			Directory.CreateDirectory(directory);
			var file = Path.Combine(directory, $"viewer-error-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.log");
			File.WriteAllText(file, content);
			File.WriteAllText(Path.Combine(directory, "viewer-latest-error.log"), content);
			return file;
		}
		catch
		{
			var fallback = Path.Combine(Path.GetTempPath(), "albion-smart-pvp-viewer-latest-error.log");
			try { File.WriteAllText(fallback, content); } catch { }
			return fallback;
		}
	}
}

/// <summary>
/// Structured viewer events, one JSON object a line, in the same logs folder as the diagnostics
/// reports. A failed write is dropped: logging never takes the viewer down.
/// </summary>
internal static class ErrorLogService
{
	public static void RecordEvent(string name, object details)
	{
		try
		{
			var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP", "logs");
			Directory.CreateDirectory(directory);
			var line = System.Text.Json.JsonSerializer.Serialize(new { timestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), name, details });
			// The lock serializes appends from threads in this process, so lines from concurrent
			// events do not interleave.
			lock (typeof(ErrorLogService)) File.AppendAllText(Path.Combine(directory, "viewer-events.jsonl"), line + Environment.NewLine);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
	}
}
