using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace DaldaFen.Viewer;

/// <summary>
/// The viewer's texts. Keys are the English texts themselves, and English is the one language
/// offered, so a lookup gives its key back.
/// </summary>
internal static class L
{
    public static string T(string? key) => LanguageCatalog.Current[key ?? ""];

    /// <summary>Translates the template, then fills it in.</summary>
    public static string F(FormattableString text) => string.Format(CultureInfo.CurrentCulture, T(text.Format), text.GetArguments());

    /// <summary>An outcome text such as "Trade — 12:34:56": the label before the dash is translated.</summary>
    public static string Result(string text) => text.Split(" — ", 2) is [var label, var rest] ? T(label) + " — " + rest : T(text);

    public static string Zone(string zone) => T(zone);
}

/// <summary>The language catalog the windows bind to ("[key]"); English only, left to right.</summary>
internal sealed class LanguageCatalog : INotifyPropertyChanged
{
    public sealed record Language(string Code, string NativeName);

    public static LanguageCatalog Current { get; } = new();
    public static IReadOnlyList<Language> Supported { get; } = [new("en", "English")];

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => key;

    /// <summary>The language named in the Smart Coach request.</summary>
    public string CoachLanguage => "English";

    /// <summary>Switching language refreshes every binding to the catalog.</summary>
    public void Use(string code) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

    public void ApplyDirection(Window window) => window.FlowDirection = FlowDirection.LeftToRight;
}
