namespace DaldaFen.Viewer;

/// <summary>Status and skill descriptions as the tooltips and the Smart Coach request show them.</summary>
internal static class StatusDescriptionFormatter
{
    public static string Tooltip(string name, string? description) => CoachDescription(description) is { } text ? name + Environment.NewLine + text : name;

    /// <summary>The description with its whitespace folded, or null when there is none.</summary>
    public static string? CoachDescription(string? description) =>
        string.IsNullOrWhiteSpace(description) ? null : string.Join(' ', description.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
