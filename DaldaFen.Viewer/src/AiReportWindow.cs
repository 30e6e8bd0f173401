using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DaldaFen.Viewer;

/// <summary>
/// The Smart Coach report: one section per dimension with its description, the selection scores
/// and the exchange aspects.
/// </summary>
internal sealed class AiReportWindow : Window
{
    public AiReportWindow(IReadOnlyList<MainWindow.AiDimension> dimensions)
    {
        // A Window subclass does not pick up the implicit Window style, so the style is looked up
        // and applied by hand.
        Style = Application.Current.FindResource(typeof(Window)) as Style;
        Title = L.T("Smart Coach");
        Width = 720; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        foreach (var dimension in dimensions)
        {
            panel.Children.Add(new TextBlock { Text = dimension.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) });
            // Each content element is added as it is, so it can sit in only one panel at a time.
            // Reopening the report with the same dimensions needs fresh elements.
            if (dimension.DescriptionVisibility == Visibility.Visible) panel.Children.Add(dimension.DescriptionContent);
            foreach (var score in dimension.SelectionScores) Add(panel, score.Title, score.ReasonContent);
            foreach (var aspect in dimension.ExchangeAspects) Add(panel, aspect.Title, aspect.DescriptionContent);
        }
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static void Add(StackPanel panel, string title, TextBlock content)
    {
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 2) });
        panel.Children.Add(content);
    }
}
