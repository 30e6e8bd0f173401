/*
 * Runs a recording in a separate child process. The constructor extracts an embedded host
 * executable and two support libraries into a new temp folder, starts the host with the output
 * path as its one argument, and blocks until the host prints "ready". A background task then reads
 * the host's stdout for a first-frame timestamp or a "failed:" line, while stderr is collected
 * whole. Dispose sends "stop" over stdin, waits, and kills the host on timeout, then turns a
 * nonzero exit code into a failure message and deletes the temp folder.
 */
using System.Diagnostics;
using System.Globalization;

internal sealed class FrameworkRecorderHost : IDisposable
{
    private const string HostFile = "albion-smart-pvp-recorder-host.exe";
    private readonly DirectoryInfo hostDirectory;
    private readonly Process process;
    private readonly Task outputReader;
    private readonly Task<string> errorReader;
    private string? failure;
    private long firstFrameUnixMs;
    private bool disposed;

    public string Path { get; }
    public string? Failure => Volatile.Read(ref failure);
    /// <summary>
    /// Zero means no first frame has been reported yet, so any value that is not positive reads as
    /// null.
    /// </summary>
    public long? FirstFrameUnixMs => Interlocked.Read(ref firstFrameUnixMs) is > 0L and var value ? value : null;

    public FrameworkRecorderHost(string directory, DateTimeOffset startedAt, string label)
    {
        Directory.CreateDirectory(directory);
        // For example, label "a" and a start of 1000 ms give "a.manual.1000.interop.raw" inside
        // the given directory.
        Path = System.IO.Path.Combine(
            directory,
            $"{label}.manual.{startedAt.ToUnixTimeMilliseconds()}.interop.raw");
        hostDirectory = Directory.CreateTempSubdirectory("albion-recorder-host.");
        var start = new ProcessStartInfo(System.IO.Path.Combine(hostDirectory.FullName, HostFile))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path);
        try
        {
            string[] files = [HostFile, "Microsoft.Windows.SDK.NET.dll", "WinRT.Runtime.dll"];
            foreach (var file in files)
            {
                using var source = typeof(FrameworkRecorderHost).Assembly.GetManifestResourceStream(
                    "LocalApiSource." + file) ?? throw new FileNotFoundException("The embedded recorder host file was not found.", file);
                // CreateNew fails if the file already exists, which cannot happen in a freshly
                // created temp folder.
                using var destination = new FileStream(System.IO.Path.Combine(hostDirectory.FullName, file), FileMode.CreateNew, FileAccess.Write);
                source.CopyTo(destination);
            }
            process = Process.Start(start) ?? throw new InvalidOperationException("The isolated recorder host did not start.");
        }
        catch
        {
            // At this point no process is running, so removing the extracted files is the only
            // cleanup needed.
            DeleteHostDirectory();
            throw;
        }

        try
        {
            // Stderr is drained from the start so the host cannot stall on a full pipe. Its text
            // is only used by Dispose.
            errorReader = process.StandardError.ReadToEndAsync();
            var ready = WaitForReadyAsync();
            // If the wait times out, the read is left pending, and the catch below kills the
            // process.
            if (!ready.Wait(TimeSpan.FromSeconds(15)))
                throw new TimeoutException("The isolated capture host did not become ready.");
            // GetResult rethrows the original exception from WaitForReadyAsync rather than an
            // AggregateException.
            ready.GetAwaiter().GetResult();
            // The reader starts only after "ready" has been seen, so two readers never consume
            // stdout at once.
            outputReader = Task.Run(async () =>
            {
                while (await process.StandardOutput.ReadLineAsync() is { } message)
                {
                    if (ReadFirstFrame(message))
                        continue;
                    if (message.StartsWith("failed:", StringComparison.Ordinal))
                    {
                        // Drops the seven-character "failed:" prefix. A later failure line
                        // overwrites an earlier one.
                        Volatile.Write(ref failure, message[7..]);
                        Console.Error.WriteLine("Framework recording failed: " + Failure);
                    }
                }
            });
        }
        catch
        {
            StopProcess();
            DeleteHostDirectory();
            throw;
        }
    }

    private async Task WaitForReadyAsync()
    {
        string? message;
        while ((message = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            if (message == "ready")
                return;
            // Before "ready", first-frame lines are accepted. Any other line aborts the start.
            if (!ReadFirstFrame(message))
                throw new InvalidOperationException(message.StartsWith("failed:", StringComparison.Ordinal)
                    ? message[7..]
                    : "The isolated capture host reported an unexpected error: " + message + ".");
        }
        throw new InvalidOperationException("The isolated capture host exited before it was ready.");
    }

    private bool ReadFirstFrame(string message)
    {
        const string prefix = "first-frame ";
        if (!message.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        // NumberStyles.None rejects signs and spaces, so "first-frame 1234" stores 1234 and
        // "first-frame -5" stores nothing. CompareExchange keeps only the first positive value.
        if (long.TryParse(message.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture,
            out var value) &&
            value > 0)
            Interlocked.CompareExchange(ref firstFrameUnixMs, value, 0);
        // The line counts as handled even if its number did not parse, so it is never treated as
        // an error.
        return true;
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        try
        {
            if (!process.HasExited)
            {
                try
                {
                    process.StandardInput.WriteLine("stop");
                    process.StandardInput.Flush();
                }
                catch (IOException)
                {
                    // The host may already have stopped on its own.
                }
                // The host gets 20 seconds to finish after "stop". The timeout message is written
                // before the exit-code check, so that check does not replace it.
                if (!process.WaitForExit(20000))
                {
                    Volatile.Write(ref failure, "The isolated capture host did not finish before its shutdown deadline.");
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
            // Gives the reader a moment to record a final "failed:" line before the exit code is
            // judged.
            outputReader.Wait(TimeSpan.FromSeconds(2));
            // Stderr text is preferred, and the exit code is reported only when stderr is empty or
            // unread.
            if (process.ExitCode != 0 && Failure is null)
            {
                string stderr = errorReader.IsCompletedSuccessfully ? errorReader.Result.Trim() : "";
                Volatile.Write(ref failure, string.IsNullOrEmpty(stderr)
                    ? $"The isolated capture host stopped with code {process.ExitCode}."
                    : stderr);
            }
        }
        finally
        {
            StopProcess();
            DeleteHostDirectory();
        }
    }

    private void StopProcess()
    {
        try
        {
            if (!process.HasExited)
                process.Kill(true);
            // Errors here are swallowed so that any exception already on its way out is not
            // replaced.
            process.WaitForExit(2000);
        }
        catch
        {
            // Do not overwrite a recorded start or stop failure.
        }
        process.Dispose();
    }

    private void DeleteHostDirectory()
    {
        try
        {
            hostDirectory.Delete(recursive: true);
        }
        catch (IOException)
        {
            // A process holding a file prevents extraction cleanup, but the recording itself has stopped.
        }
        catch (UnauthorizedAccessException)
        {
            // Cleanup is best effort.
        }
    }
}
