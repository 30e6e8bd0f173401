/*
 * Starts the WPF app in one of three modes chosen by the command-line arguments. A portable update
 * copies the running executable over a target exe and relaunches it. A capture run hands the
 * remaining arguments to CaptureProgram and exits with its result. The normal desktop viewer
 * applies the stored language, takes an exclusive lock file under local app data so only one copy
 * runs, installs exception handlers that write reports through ViewerDiagnostics, and shows
 * MainWindow. The lock stream stays open in a field until OnExit disposes it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaFen.Viewer;

public partial class App : Application
{
	/// <summary>
	/// Opened with FileShare.None and kept for the whole process, so a second instance cannot open
	/// the same file until this one exits.
	/// </summary>
	private FileStream instanceLock;

	protected override async void OnStartup(StartupEventArgs e)
	{
		// Expected form is "--portable-update <target exe> <process id>"; any other argument count
		// falls through to the other modes.
		if (e.Args.Length == 3 && e.Args[0] == "--portable-update")
		{
			// No window is shown in this mode, so the app ends only at the explicit Shutdown calls
			// below.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			try
			{
				if (!int.TryParse(e.Args[2], out var processId)) throw new InvalidDataException("Invalid update process.");
				// Waits up to 30 seconds for the old process to exit so its exe can be
				// overwritten. ArgumentException means that process is already gone; a timeout is
				// not caught here and reaches the outer catch.
				try { using var parentProcess = Process.GetProcessById(processId); await parentProcess.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30)); }
				catch (ArgumentException) { }
				var target = Path.GetFullPath(e.Args[1]);
				// Only a fully qualified path ending in .exe, in any letter case, is accepted as
				// the file to overwrite.
				if (!Path.IsPathFullyQualified(target) || !Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update target.");
				// The copy goes to a unique sibling name first and is then moved over the target,
				// so the target is only replaced by a complete copy. The finally block removes the
				// sibling if either step failed.
				var replacement = target + ".update-" + Guid.NewGuid().ToString("N");
				try { File.Copy(Environment.ProcessPath!, replacement); File.Move(replacement, target, true); }
				finally { if (File.Exists(replacement)) File.Delete(replacement); }
				// Relaunches the updated exe from its own folder, then exits with code 0.
				Process.Start(new ProcessStartInfo(target)
				{
					UseShellExecute = true,
					WorkingDirectory = Path.GetDirectoryName(target)!,
				});
				Shutdown();
			}
			catch (Exception exception)
			{
				ViewerDiagnostics.Write("Portable update failed", exception);
				MessageBox.Show("The update could not be installed. Please reopen Albion Smart PvP or download the latest version.", "Albion Smart PvP", MessageBoxButton.OK, MessageBoxImage.Error);
				Shutdown(1);
			}
			return;
		}
		// Arguments after the first go to CaptureProgram and its return value becomes the exit
		// code; an exception is written to stderr and gives exit code 1.
		if (e.Args.Length > 0 && e.Args[0] == "--capture-core")
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			CaptureConsole.AttachIfNeeded();
			try { Shutdown(await CaptureProgram.RunAsync(e.Args.Skip(1).ToArray())); }
			catch (Exception exception) { Console.Error.WriteLine(exception); Shutdown(1); }
			return;
		}
		// Reads the settings and applies the language before any window or message box is created.
		LanguageCatalog.Current.Use(new DaldaFenSettingsStore().Read().Language);
		var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Albion Smart PvP");
		Directory.CreateDirectory(local);
		var lockPath = Path.Combine(local, "desktop-instance.lock");
		// During an elevated restart the old process can still own the lock
		// for several seconds. Wait through that bounded handoff instead of
		// presenting a false "already open" state.
		var deadline = DateTime.UtcNow.AddSeconds(e.Args.Contains("--elevated-restart") ? 10 : 0);
		// Retries every 100 ms until the deadline. Without --elevated-restart the deadline is
		// already past, so the first conflict shows the message and quits.
		while (instanceLock is null)
		{
			// Low HResult words 32 and 33 are the Windows sharing and lock violation errors; any
			// other IOException propagates.
			try { instanceLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
			catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33)
			{
				if (DateTime.UtcNow >= deadline) { MessageBox.Show(L.T("Albion Smart PvP is already open."), "Albion Smart PvP", MessageBoxButton.OK, MessageBoxImage.Information); Shutdown(); return; }
				await Task.Delay(100);
			}
		}
		// Sets the tooltip delays to 500 ms before the first tooltip and 100 ms between tooltips
		// for every FrameworkElement. Overriding metadata twice for the same type throws, so this
		// must run only once.
		System.Windows.Controls.ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(500));
		System.Windows.Controls.ToolTipService.BetweenShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(100));
		DispatcherUnhandledException += OnDispatcherException;
		AppDomain.CurrentDomain.UnhandledException += (_, args) => ViewerDiagnostics.Write("Unhandled process exception", args.ExceptionObject as Exception);
		InstallCrashHandlers();
		// Marks the exception observed after logging it.
		TaskScheduler.UnobservedTaskException += (_, args) =>
		{
			ViewerDiagnostics.Write("Unobserved task exception", args.Exception);
			args.SetObserved();
		};
		base.OnStartup(e);
		// A class handler catches Loaded on every Window, including windows opened later, and
		// applies the current language direction to each.
		EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => { if (sender is Window window) LanguageCatalog.Current.ApplyDirection(window); }));
		MainWindow = new MainWindow();
		MainWindow.Show();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		instanceLock?.Dispose();
		base.OnExit(e);
	}

	/// <summary>
	/// Setting Handled keeps the app running after an unhandled UI exception; the exception is
	/// logged and recorded, then the user is asked to restart.
	/// </summary>
	private static void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
	{
		e.Handled = true;
		ViewerDiagnostics.Write("Unhandled UI exception", e.Exception);
		RecordDispatcherException(e.Exception);
		MessageBox.Show(L.T("Albion Smart PvP ran into a problem. Please restart the app. Details were saved for support."), L.T("Albion Smart PvP error"), MessageBoxButton.OK, MessageBoxImage.Error);
	}
}
