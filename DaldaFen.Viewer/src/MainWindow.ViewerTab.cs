/*
 * Switches the main window from the capture workspace to the viewer workspace, then opens the
 * newest non-deleted PvP video of a capture that is waiting to be shown.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DaldaFen.FightCore;
using DaldaFen.IconCore;

namespace DaldaFen.Viewer;

public partial class MainWindow : Window
{
    private enum Category
    {
        VerifiedPvp = 0,
        PlayerCombat = 1,
        Combat = 2,
        CastFinished = 3,
        PlayerShowup = 4,
        Players = 5,
        World = 6,
        Unknown = 7,
    }

    private async void ViewerTab_Click(object sender, RoutedEventArgs e)
    {
        // While a capture is running, the tab stays closed unless review during video export is
        // allowed.
        if (activeCapture is not null && !reviewDuringVideoExport) return;
        CaptureWorkspace.Visibility = Visibility.Collapsed;
        ViewerWorkspace.Visibility = Visibility.Visible;
        HighlightTab(ViewerTabButton, CaptureTabButton);
        if (pendingLatestCaptureId is not null)
        {
            // The pending id is cleared before any await, so a second click cannot select the same
            // capture again.
            var captureId = pendingLatestCaptureId; pendingLatestCaptureId = null;
            var latest = captureLibrary.Read().FirstOrDefault(item => item.Id == captureId);
            // Example: with starts 100, 250 and 400, where 400 is listed as deleted, the video
            // starting at 250 is chosen.
            var pvp = latest?.PvpVideos.Where(item => item.StartedAtUnixMs > 0 && !latest.DeletedFightStarts.Contains(item.StartedAtUnixMs)).MaxBy(item => item.StartedAtUnixMs);
            if (latest is not null && pvp is not null) await SelectPvp(latest, pvp);
        }
    }
}
