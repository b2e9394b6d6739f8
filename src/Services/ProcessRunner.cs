/*
 * Starts console programs without a window, streams their output line by line to an optional
 * callback, and returns the exit code and full output. RunAsync does the work and decodes with the
 * culture's OEM code page by default. RunPowerShellAsync wraps a script into an encoded PowerShell
 * command and calls RunAsync with UTF-8 decoding.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WinFixCleanPortable.Services;

public sealed class ProcessResult
{
    public int ExitCode { get; init; }
    public string StdOut { get; init; } = string.Empty;
    public string StdErr { get; init; } = string.Empty;
    public bool Success => ExitCode == 0;
    /// <summary>
    /// Stderr is appended after a newline only when it has visible text. Success treats any
    /// non-zero code as failure, including the -1 returned when start fails.
    /// </summary>
    public string Combined => string.IsNullOrWhiteSpace(StdErr) ? StdOut : StdOut + "\n" + StdErr;
}

public static class ProcessRunner
{
    static ProcessRunner()
    {
        // Registering this provider makes legacy OEM code pages available to Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Returns the OEM code page encoding of the current culture, falling back to UTF-8.
    /// </summary>
    public static Encoding OemEncoding
    {
        get
        {
            try
            {
                int oemCode = System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                return Encoding.GetEncoding(oemCode);
            }
            catch
            {
                return Encoding.UTF8;
            }
        }
    }

    /// <summary>
    /// Runs a console executable, capturing its output with standard input closed.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(
        string fileName,
        string arguments,
        Action<string>? onLine = null,
        CancellationToken ct = default,
        Encoding? encoding = null)
    {
        encoding ??= OemEncoding;

        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding
        };

        using var proc = new Process { StartInfo = startInfo };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        // Both streams are read at once, because a child that fills one pipe while the other is
        // being awaited would stall. NULs and trailing whitespace are removed, and blank lines go
        // into the buffer but not to onLine.
        async Task Pump(System.IO.StreamReader reader, StringBuilder sb, bool isErr)
        {
            while (true)
            {
                var line = await reader.ReadLineAsync();
                if (line is null) break;
                var trimmed = line.Replace("\0", string.Empty).TrimEnd();
                sb.AppendLine(trimmed);
                if (onLine is not null && !string.IsNullOrWhiteSpace(trimmed))
                    onLine(isErr ? "[ERR] " + trimmed : trimmed);
            }
        }

        void Kill()
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
        }

        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            onLine?.Invoke($"[ERROR] Could not start {fileName}: {ex.Message}");
            // A start failure is reported through onLine and the result instead of being thrown.
            return new ProcessResult { ExitCode = -1, StdErr = ex.Message };
        }

        // Close stdin so fast tools like cmd.exe CHKDSK do NOT block waiting for user console confirmation
        try
        {
            proc.StandardInput.Close();
        }
        catch { }

        // Cancellation kills the whole process tree. The pipes then close and the pumps finish.
        using var _reg = ct.Register(Kill);

        await Task.WhenAll(
            Pump(proc.StandardOutput, stdout, false),
            Pump(proc.StandardError, stderr, true));

        // This wait is not cancellable, so the exit is always awaited before the token is checked
        // and the cancellation rethrown.
        await proc.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();

        return new ProcessResult
        {
            ExitCode = proc.ExitCode,
            StdOut = stdout.ToString(),
            StdErr = stderr.ToString()
        };
    }

    /// <summary>
    /// Runs a PowerShell script via -EncodedCommand, capturing output as UTF-8 to preserve emojis and non-ASCII drive labels.
    /// </summary>
    public static Task<ProcessResult> RunPowerShellAsync(string script, Action<string>? onLine = null, CancellationToken ct = default)
    {
        // Force UTF-8 output and silence PowerShell progress records
        script = "$ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[System.Text.Encoding]::UTF8; " + script;
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no quoting inside the argument string.
        var bytes = System.Text.Encoding.Unicode.GetBytes(script);
        var encoded = Convert.ToBase64String(bytes);
        return RunAsync("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            onLine, ct, System.Text.Encoding.UTF8);
    }
}
