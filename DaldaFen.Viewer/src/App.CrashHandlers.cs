using System.Windows;

namespace DaldaFen.Viewer;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The structured record of a UI exception, beside the diagnostics report OnDispatcherException
    /// writes; the user is told once, there.
    /// </summary>
    private static void RecordDispatcherException(Exception exception) =>
        ErrorLogService.RecordEvent("viewer_unhandled_exception", new
        {
            exceptionType = exception.GetType().FullName,
            exceptionMessage = exception.Message,
            exceptionStackTrace = exception.StackTrace,
        });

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
