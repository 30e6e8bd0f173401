/*
 * Tests the files the viewer keeps on disk: user settings, the cached coach quota, and saved coach
 * reports. Each test instance points XDG_DATA_HOME at a new temporary folder, so the stores write
 * beneath it. Dispose restores the earlier value and deletes the folder.
 */
using System.Text.Json;
using DaldaFen.Viewer;

namespace DaldaFen.Tests.Viewer;

/// <summary>The viewer's files in the local application data folder, pointed at a folder of the test's own.</summary>
public sealed class ViewerFilesTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("appdata-").FullName;
    /// <summary>
    /// The earlier value may be null. Passing null back in Dispose removes the variable again.
    /// </summary>
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ViewerFilesTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SettingsAreWrittenAndReadBackWithDefaultsForABrokenFile()
    {
        var store = new DaldaFenSettingsStore();
        // With no file present, Read returns defaults.
        Assert.Equal("en", store.Read().Language);

        store.Write(new DaldaFenUserSettings { AlbionFolder = "/games/x", PlaybackSpeed = 0.25, PlayerNamePrivacy = "enemy" });
        var read = new DaldaFenSettingsStore().Read();
        Assert.Equal(("/games/x", 0.25, "enemy"), (read.AlbionFolder, read.PlaybackSpeed, read.EffectiveNamePrivacy));

        // The file is looked for anywhere under the folder, and its keys are written in camelCase.
        var path = Directory.EnumerateFiles(folder, "settings.json", SearchOption.AllDirectories).Single();
        Assert.Contains("\"albionFolder\"", File.ReadAllText(path));
        File.WriteAllText(path, "{broken");
        // A corrupt file reads back as defaults instead of throwing.
        Assert.Equal("", store.Read().AlbionFolder);
    }

    [Fact]
    public void QuotaCacheKeepsTodaysQuotaAndForgetsAnExpiredOne()
    {
        var cache = new CoachQuotaCache();
        var now = DateTimeOffset.UtcNow;
        // An empty cache reports the default of 3 remaining.
        Assert.Equal(3, cache.Read(now).Remaining);

        cache.Write(new CoachQuota(1, 3, 29, now.AddHours(2).ToUnixTimeMilliseconds(), null));
        // A new instance sees the value, so it was saved to disk.
        Assert.Equal(1, new CoachQuotaCache().Read(now).Remaining);
        // Three hours on, the stored reset time has passed, so the default returns.
        Assert.Equal(3, cache.Read(now.AddHours(3)).Remaining);
    }

    [Fact]
    public void CoachReportIsKeptBesideTheRecording()
    {
        var record = new CaptureRecord { LogPath = Path.Combine(folder, "captures", "capture-1", "combat.jsonl") };
        var path = CoachReportCache.PathFor(record, 1234);
        var analysis = JsonSerializer.SerializeToElement(new { dimensions = new[] { new { name = "selection", detail = "Good." } } });

        Assert.Null(CoachReportCache.Read(path));
        CoachReportCache.Write(path, "{\"request\":1}", analysis);

        // The report is named coach-<id>.json and sits in the log file's folder.
        Assert.Equal(Path.Combine(folder, "captures", "capture-1", "coach-1234.json"), path);
        Assert.Equal(analysis.GetRawText(), CoachReportCache.Read(path));
        // An analysis that is a JSON array is rejected.
        Assert.Throws<InvalidDataException>(() => CoachReportCache.Write(path, "{}", JsonSerializer.SerializeToElement(new[] { 1 })));
    }
}
