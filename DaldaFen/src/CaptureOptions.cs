/// <summary>
/// Turns a command-line argument array into a settings object for capture, video and mode choices.
/// Parse creates an instance, whose property initializers supply the defaults, then walks the
/// arguments once, matching each against switch text from ProtectedStrings and consuming the next
/// argument where a switch takes a value. Unknown input, an invalid mode or missing backfill
/// settings print to standard error and end the process with exit code 2, while the help switch
/// prints usage and exits with 0. Mode-dependent defaults and requirements are applied after the
/// loop.
/// </summary>
internal sealed class CaptureOptions
{
    public bool List { get; private set; }
    public string? InterfaceName { get; set; }
    public string? Output { get; private set; }
    public string? AlbionFolder { get; private set; }
    public string? VideoOutputDirectory { get; private set; }
    public string? PvpVideoOutputDirectory { get; private set; }
    public bool PredictiveVideo { get; private set; }
    public string? VideoTempDirectory { get; private set; }

    /// <summary>
    /// True only for zero or a power of two from 32 through 1024, so 48 or 2048 return false.
    /// </summary>
    public static bool ValidRamSize(int value) => value is 0 or 32 or 64 or 128 or 256 or 512 or 1024;

    public string? ProbeOutput { get; private set; }
    public string? SessionManifest { get; private set; }
    public string? StopFile { get; private set; }
    public string? LocalPlayerName { get; private set; }
    public CaptureBackend Backend { get; private set; }
    public CaptureMode Mode { get; private set; }

    public static CaptureOptions Parse(string[] args)
    {
        var options = new CaptureOptions();
        // Each match simply assigns, so when a switch appears twice the later value wins.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // A value-taking switch in the last position fails this check and falls through to the
            // unknown-argument error instead of reading past the array.
            var hasValue = i + 1 < args.Length;

            if (arg == ProtectedStrings.ListSwitch())
            {
                options.List = true;
                continue;
            }
            if (arg == ProtectedStrings.InterfaceSwitch() && hasValue)
            {
                options.InterfaceName = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.BackendSwitch() && hasValue)
            {
                // Only a case-insensitive match with the alternate name selects Npcap; any other
                // text, including a misspelling, selects Native.
                options.Backend = args[++i].Equals(ProtectedStrings.AlternateBackendName(), StringComparison.OrdinalIgnoreCase)
                    ? CaptureBackend.Npcap
                    : CaptureBackend.Native;
                continue;
            }
            if (arg == ProtectedStrings.OutputSwitch() && hasValue)
            {
                options.Output = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.GameFolderSwitch() && hasValue)
            {
                options.AlbionFolder = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.VideoOutputSwitch() && hasValue)
            {
                options.VideoOutputDirectory = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.PvpVideoOutputSwitch() && hasValue)
            {
                options.PvpVideoOutputDirectory = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.PredictiveVideoSwitch())
            {
                options.PredictiveVideo = true;
                continue;
            }
            // The next argument is inspected before it is consumed, so a value that is neither
            // accepted word leaves i unchanged and the switch continues to the later checks; the
            // enemy value sets true and the other value sets false.
            if (arg == ProtectedStrings.VideoStartSwitch() && hasValue
                && (args[i + 1] == ProtectedStrings.VideoStartEnemyValue() || args[i + 1] == ProtectedStrings.VideoStartOtherValue()))
            {
                options.StartVideoAtEnemy = args[++i] == ProtectedStrings.VideoStartEnemyValue();
                continue;
            }
            if (arg == ProtectedStrings.VideoTempSwitch() && hasValue)
            {
                options.VideoTempDirectory = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.VideoRamSwitch() && hasValue && int.TryParse(args[++i], out var ram) && ValidRamSize(ram))
            {
                options.VideoRamMiB = ram;
                continue;
            }
            if (arg == ProtectedStrings.PrePvpSwitch() && hasValue && int.TryParse(args[++i], out var pre))
            {
                // Clamped to 0..60 seconds, so 90 becomes 60 and -5 becomes 0; PostPvpSeconds
                // below follows the same rule.
                options.PrePvpSeconds = Math.Clamp(pre, 0, 60);
                continue;
            }
            if (arg == ProtectedStrings.PostPvpSwitch() && hasValue && int.TryParse(args[++i], out var post))
            {
                options.PostPvpSeconds = Math.Clamp(post, 0, 60);
                continue;
            }
            if (arg == ProtectedStrings.KeepDisengagementSwitch() && hasValue && bool.TryParse(args[++i], out var keep))
            {
                options.KeepDisengagement = keep;
                continue;
            }
            if (arg == ProtectedStrings.ProbeOutputSwitch() && hasValue)
            {
                options.ProbeOutput = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.SessionManifestSwitch() && hasValue)
            {
                options.SessionManifest = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.StopFileSwitch() && hasValue)
            {
                options.StopFile = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.LocalPlayerSwitch() && hasValue)
            {
                options.LocalPlayerName = args[++i];
                continue;
            }
            if (arg == ProtectedStrings.ModeSwitch() && hasValue)
            {
                // Parsing ignores case, and on failure the process exits before the assignment, so
                // only a valid mode is ever stored.
                if (!Enum.TryParse(args[++i], true, out CaptureMode mode))
                {
                    Console.Error.WriteLine(ProtectedStrings.InvalidModeMessage());
                    Environment.Exit(2);
                }
                options.Mode = mode;
                continue;
            }
            if (arg == ProtectedStrings.DurationSwitch() && hasValue && int.TryParse(args[++i], out var duration))
            {
                // Capped at one day (86400 s), with negative input raised to 0.
                options.DurationSeconds = Math.Clamp(duration, 0, 86400);
                continue;
            }
            if (arg == ProtectedStrings.VideoSegmentSwitch() && hasValue && int.TryParse(args[++i], out var segment))
            {
                // Segments last from 60 s to four hours, so 30 becomes 60 and 20000 becomes 14400.
                options.VideoSegmentSeconds = Math.Clamp(segment, 60, 14400);
                continue;
            }
            if (arg == ProtectedStrings.HelpSwitch())
            {
                Console.WriteLine(ProtectedStrings.UsageText());
                Environment.Exit(0);
                continue;
            }

            // Reached when nothing matched or a guarded switch lacked a usable value, so any
            // unrecognised input stops the program.
            Console.Error.WriteLine(ProtectedStrings.UnknownArgumentPrefix() + args[i]);
            Environment.Exit(2);
        }

        // Running after the loop lets an explicit output switch take precedence wherever it
        // appeared, because ??= only fills a null value.
        if (options.Mode == CaptureMode.Log)
            options.Output ??= Path.Combine(Environment.CurrentDirectory, ProtectedStrings.DefaultCaptureFileName());
        if (options.Mode == CaptureMode.Probe)
            options.Output ??= Path.Combine(Environment.CurrentDirectory, ProtectedStrings.DefaultProbeFileName());
        // Backfill has no fallback path: the output path and the local player name must both be
        // present and non-blank.
        if (options.Mode == CaptureMode.Backfill
            && (string.IsNullOrWhiteSpace(options.Output) || string.IsNullOrWhiteSpace(options.LocalPlayerName)))
        {
            Console.Error.WriteLine(ProtectedStrings.BackfillRequirementsMessage());
            Environment.Exit(2);
        }
        // The initial -1 is lifted to 0 here, so callers always see a non-negative duration
        // whether or not the switch was given.
        if (options.DurationSeconds < 0)
            options.DurationSeconds = 0;
        return options;
    }

    /// <summary>
    /// These initializers run when Parse calls the constructor, before any argument is read, so
    /// they are the values used when a switch is absent.
    /// </summary>
    public bool StartVideoAtEnemy { get; private set; } = true;
    public int VideoRamMiB { get; private set; } = 64;
    public int PrePvpSeconds { get; private set; } = 3;
    public int PostPvpSeconds { get; private set; } = 3;
    public bool KeepDisengagement { get; private set; } = true;
    public int DurationSeconds { get; private set; } = -1;
    public int VideoSegmentSeconds { get; private set; } = 1800;
}
