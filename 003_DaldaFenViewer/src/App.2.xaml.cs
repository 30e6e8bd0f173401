using System.Windows;
using System.Windows.Threading;

namespace DaldaFen.Viewer;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Both handlers are attached after base startup, so only exceptions raised later are
        // logged through them.
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            ErrorLogService.RecordEvent("viewer_unhandled_exception", new
            {
                exceptionType = args.Exception.GetType().FullName,
                exceptionMessage = args.Exception.Message,
                exceptionStackTrace = args.Exception.StackTrace,
            });
            MessageBox.Show(args.Exception.Message, L.T("Viewer error"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the viewer running after the message box closes
            // instead of letting the dispatcher tear the process down.
            args.Handled = true;
        };
        InstallCrashHandlers();
    }

    private static void InstallCrashHandlers()
    {
        // Catches exceptions on non-UI threads, which the dispatcher handler never sees; these
        // cannot be marked handled, so the event is only recorded.
        AppDomain.CurrentDomain.UnhandledException += static (_, args) =>
            ErrorLogService.RecordEvent("viewer_unhandled_app_exception", new
            {
                exceptionType = args.ExceptionObject?.ToString(),
                processExit = args.IsTerminating,
            });
    }
}
