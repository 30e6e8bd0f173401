/*
 * Keeps a local copy of the coach quota in a JSON file under local application data, stored under
 * one fixed entry name. It also derives a hashed device id from the machine GUID. Read returns the
 * stored quota until its reset time passes and otherwise a full default. Write merges into the
 * existing file, drops expired entries and replaces the file through a temporary copy. Both paths
 * take their reset times from ResetAt.
 */
using System.Text.Json;

namespace DaldaFen.Viewer;

// Local copy of the quota for display only; it may be lost or altered.
internal sealed class CoachQuotaCache
{
    private const string Key = "computer";
    private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP", "coach-quota.json");
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    public static string DeviceId()
    {
        using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var cryptography = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
        // Registry data can be damaged or missing. Do not invent an identity.
        if (!Guid.TryParse(cryptography?.GetValue("MachineGuid") as string, out var machine) || machine == Guid.Empty)
            throw new InvalidOperationException("Cannot identify this computer for Smart Coach.");
        const string Prefix = "albion-smart-pvp-quota-v1\0";
        // The id is the lowercase hex SHA-256 of the prefix plus the GUID in hyphenated form, so
        // it stays stable per machine without containing the raw GUID.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Prefix + machine.ToString("D"))));
    }

    public CoachQuota Read(DateTimeOffset now)
    {
        try
        {
            var quotas = JsonSerializer.Deserialize<Dictionary<string, CoachQuota>>(File.ReadAllText(path), json);
            // An entry whose reset time is at or before now counts as expired and is ignored.
            if (quotas?.GetValueOrDefault(Key) is { } value && value.ResetAt > now.ToUnixTimeMilliseconds()) return value;
        }
        catch { /* Missing or corrupt local state falls back to a full quota. */ }
        // The default is 3 of 3 remaining and 30 for the IP counter, resetting at the next Eastern
        // midnight.
        return new(3, 3, 30, ResetAt(now), null);
    }

    public void Write(CoachQuota quota)
    {
        try
        {
            Dictionary<string, CoachQuota> quotas;
            try { quotas = JsonSerializer.Deserialize<Dictionary<string, CoachQuota>>(File.ReadAllText(path), json) ?? []; }
            catch { quotas = new(); }
            // Entries already past their reset time are dropped before saving, so the file does
            // not grow with stale quotas.
            foreach (var stale in quotas.Where(pair => pair.Value.ResetAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Select(pair => pair.Key).ToArray()) quotas.Remove(stale);
            quotas[Key] = quota;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(quotas, json));
            // Writing a temp file and then moving it over the target avoids leaving a half-written
            // cache file.
            File.Move(temp, path, true);
        }
        catch { /* The cache is best effort. */ }
    }

    // Next midnight in US Eastern time, as Unix milliseconds.
    public static long ResetAt(DateTimeOffset now)
    {
        var east = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Eastern Standard Time" : "America/New_York");
        var est = TimeZoneInfo.ConvertTime(now, east);
        // Example: at 23:30 Eastern the result is the next day's 00:00 Eastern, expressed in UTC.
        // The Unspecified kind makes the conversion read the date as Eastern wall-clock time.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(est.Date.AddDays(1), DateTimeKind.Unspecified), east)).ToUnixTimeMilliseconds();
    }
}
