/*
 * Prints a PDF by running a bundled helper executable against the Windows default printer. The
 * public methods validate the path, then PrintWithWindowsHostAsync starts the host with the file,
 * the printer name and the copy count. It waits at most 45 seconds and reads the exit code and
 * output. Failures other than cancellation are rewrapped as CaseSheetPrintException.
 * PrintIfConfiguredAsync returns a not-printed result instead of throwing when no default printer
 * exists.
 */
using System.Diagnostics;
using System.Globalization;

namespace TalneRo.App.Printing;

public sealed class WindowsPdfPrinter
{
    /// <summary>
    /// Upper bound on one host run; when it is reached, the host process tree is killed.
    /// </summary>
    private static readonly TimeSpan WindowsPrintTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Discards the diagnostic string that PrintWithDiagnosticsAsync returns.
    /// </summary>
    public async Task PrintAsync(string pdfPath, int copies, CancellationToken cancellationToken = default)
    {
        await PrintWithDiagnosticsAsync(pdfPath, copies, cancellationToken);
    }

    /// <summary>
    /// Prints only when Windows has a default printer; without one nothing is printed and the
    /// result says so. Print failures throw as in PrintAsync.
    /// </summary>
    public async Task<PrintPdfResult> PrintIfConfiguredAsync(int copies, string? pdfPath, CancellationToken cancellationToken = default)
    {
        // Checks the printer up front so that a missing printer gives a false result rather than
        // an exception.
        var defaultPrinter = new System.Drawing.Printing.PrinterSettings();
        if (!defaultPrinter.IsValid || string.IsNullOrWhiteSpace(defaultPrinter.PrinterName))
            return new PrintPdfResult(false);

        // A null path becomes empty, which then fails validation and throws a wrapped exception.
        await PrintAsync(pdfPath ?? string.Empty, copies, cancellationToken);
        return new PrintPdfResult(true);
    }

    /// <summary>
    /// Returns a short diagnostic such as "windows-pdf-direct printer=&lt;name&gt;".
    /// </summary>
    public async Task<string> PrintWithDiagnosticsAsync(string pdfPath, int copies, CancellationToken cancellationToken = default)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(pdfPath);
            if (!File.Exists(pdfPath))
                throw new FileNotFoundException("Fiche PDF introuvable.", pdfPath);

            return await PrintWithWindowsHostAsync(pdfPath, copies, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell it apart from a print
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure, validation included, is wrapped with the original kept as the
            // inner exception.
            throw new CaseSheetPrintException(ex.Message, ex);
        }
    }

    private static async Task<string> PrintWithWindowsHostAsync(string pdfPath, int copies, CancellationToken cancellationToken)
    {
        // The check is repeated here because PrintWithDiagnosticsAsync can be called directly,
        // without the check in PrintIfConfiguredAsync.
        var defaultPrinter = new System.Drawing.Printing.PrinterSettings();
        if (!defaultPrinter.IsValid || string.IsNullOrWhiteSpace(defaultPrinter.PrinterName))
            throw new InvalidOperationException("Aucune imprimante Windows par defaut n'est configuree.");

        // The host is looked up under tools/PdfPrintHost beside the application binaries.
        var hostPath = Path.Combine(AppContext.BaseDirectory, "tools", "PdfPrintHost", "TalneRo.PdfPrintHost.exe");
        if (!File.Exists(hostPath))
            throw new FileNotFoundException("Le moteur PDF Windows TalneRo est introuvable.", hostPath);

        var startInfo = new ProcessStartInfo
        {
            FileName = hostPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add("--print");
        startInfo.ArgumentList.Add(pdfPath);
        startInfo.ArgumentList.Add(defaultPrinter.PrinterName);
        // ArgumentList quotes each argument, so paths and printer names may contain spaces. Copies
        // are clamped to 1..10, so 0 becomes 1 and 25 becomes 10.
        startInfo.ArgumentList.Add(Math.Clamp(copies, 1, 10).ToString(CultureInfo.InvariantCulture));

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Impossible de lancer le moteur PDF Windows TalneRo.");
        // Both streams are drained while the host runs, so a full pipe cannot block its exit.
        var standardOutputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var standardErrorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            // WaitAsync bounds the wait. On timeout it throws TimeoutException while the host
            // keeps running, which is why the process tree is killed below.
            await process.WaitForExitAsync(cancellationToken).WaitAsync(WindowsPrintTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            TryKillProcessTree(process);
            throw new InvalidOperationException($"Le moteur PDF Windows n'a pas termine l'impression dans le delai de {WindowsPrintTimeout.TotalSeconds:0} secondes.");
        }
        // Awaited only after the host has exited, when both pipes are complete.
        var standardOutput = await standardOutputTask;
        var standardError = await standardErrorTask;
        if (process.ExitCode != 0)
        {
            // A nonzero exit still counts as success if the host reported at least one printed
            // page.
            if (HasConfirmedWindowsPrintSubmission(standardOutput))
                return $"windows-pdf-direct printer={defaultPrinter.PrinterName} host-exit-code={process.ExitCode} job-submitted=true";

            // Prefers stderr and falls back to stdout when stderr is blank.
            var details = string.IsNullOrWhiteSpace(standardError) ? standardOutput : standardError;
            throw new InvalidOperationException($"Le moteur PDF Windows a retourne le code {process.ExitCode}: {SanitizeDiagnosticMessage(details)}");
        }
        return "windows-pdf-direct printer=" + defaultPrinter.PrinterName;
    }

    /// <summary>
    /// True only if some line reads like "mode=windows-pdf-print pages=3" with a positive count.
    /// NumberStyles.None rejects signs, so "pages=0" and "pages=-1" both give false.
    /// </summary>
    private static bool HasConfirmedWindowsPrintSubmission(string standardOutput)
    {
        if (string.IsNullOrWhiteSpace(standardOutput))
            return false;

        return standardOutput
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(line =>
                line.StartsWith("mode=windows-pdf-print pages=", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(line["mode=windows-pdf-print pages=".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var pages) &&
                pages > 0);
    }

    private static void TryKillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kills the whole tree so no child of the host is left running, then waits up to
                // five seconds for it to exit.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch
        {
            // The host process may have exited between the timeout and the kill attempt.
        }
    }

    /// <summary>
    /// Flattens host output onto one line. For example, "Error: x\r\nfoo;" becomes "Error- x
    /// foo,". Blank input gives "unknown".
    /// </summary>
    private static string SanitizeDiagnosticMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "unknown";

        return message.Trim()
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace(':', '-')
            .Replace(';', ',');
    }
}
