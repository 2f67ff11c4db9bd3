/*
 * Appends timestamped diagnostic entries about WebView startup failures, health incidents and
 * recovery actions to a log file under the app data directory, and echoes a one-line summary to
 * the console. The four public Record methods differ only in the category tag they pass to
 * WriteEntry. WriteEntry builds the whole entry first and then appends it under a lock.
 * IsDisplayContextFailure is a separate text test that reports whether a source, message and
 * exception mention a display-context failure.
 */
using System.Text.Json;
using System.Text;
using Microsoft.Maui.Storage;

namespace BrinoRex.Blazor;

public static class MacCatalystStartupDiagnostics
{
    private static readonly object SyncRoot = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Resolved on each access, so the path follows FileSystem.Current at the time of the call.
    /// </summary>
    public static string LogFilePath => Path.Combine(FileSystem.Current.AppDataDirectory, "logs", "maccatalyst-startup.log");

    public static void RecordWebViewInitializationFailure(string phase, Exception exception, string? detail = null)
    {
        // exception must not be null, because its Message is read here, before WriteEntry's catch
        // can absorb a failure.
        WriteEntry("wkwebview-init-failure", phase, exception.Message, exception, detail);
    }

    public static void RecordWebContentDisplayContextFailure(
        string source,
        string message,
        Exception? exception = null)
    {
        WriteEntry("webcontent-display-context-failure", source, message, exception);
    }

    public static void RecordWebViewHealthIncident(string source, string message, string? detail = null, Exception? exception = null)
    {
        WriteEntry("webview-health-incident", source, message, exception, detail);
    }

    public static void RecordWebViewRecoveryAction(string source, string message, string? detail = null, Exception? exception = null)
    {
        WriteEntry("webview-recovery-action", source, message, exception, detail);
    }

    public static bool IsDisplayContextFailure(
        string source,
        string message,
        Exception? exception = null)
    {
        // Null or blank parts are dropped before joining, so missing exception fields add nothing.
        var combined = string.Join(
            '\n',
            new[]
            {
                source,
                message,
                exception?.Message,
                exception?.InnerException?.Message,
                exception?.StackTrace
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // && binds tighter than ||. The test is true for display-context, not a valid connection
        // id or invalid connection id on their own; connection id 0 with WebContent or SkyLight;
        // display context with WebContent; or WebContent with display anywhere. All matching
        // ignores case. Example: the message WebContent lost its display matches through the last
        // pair.
        return combined.Contains("display-context", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("not a valid connection id", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("invalid connection id", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("connection id 0", StringComparison.OrdinalIgnoreCase)
               && (combined.Contains("WebContent", StringComparison.OrdinalIgnoreCase)
                   || combined.Contains("SkyLight", StringComparison.OrdinalIgnoreCase))
            || combined.Contains("display context", StringComparison.OrdinalIgnoreCase)
               && combined.Contains("WebContent", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("WebContent", StringComparison.OrdinalIgnoreCase)
               && combined.Contains("display", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteEntry(string category, string source, string message, Exception? exception = null, string? detail = null)
    {
        try
        {
            var path = LogFilePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var builder = new StringBuilder();
            // The O format gives a round-trip UTC timestamp. The header takes one line, followed
            // by optional detail and exception lines and then a blank separator line.
            builder.Append(DateTime.UtcNow.ToString("O")).Append(" [").Append(category).Append("] source=")
                .Append(source).Append(" message=").Append(message).AppendLine();
            if (!string.IsNullOrWhiteSpace(detail))
            {
                builder.Append("detail=").Append(NormalizeDetail(detail)).AppendLine();
            }
            if (exception is not null)
            {
                builder.AppendLine(exception.ToString());
            }

            builder.AppendLine();

            // The entry is fully built before locking, so the lock covers only the append, and
            // entries written from different threads in this process do not interleave.
            lock (SyncRoot)
            {
                File.AppendAllText(path, builder.ToString());
            }

            Console.WriteLine($"[MacCatalystStartupDiagnostics] {category}: {source}: {message}");
        }
        catch
        {
            // Diagnostics must never crash startup.
        }
    }

    private static string NormalizeDetail(string detail)
    {
        try
        {
            // Valid JSON is written again without indentation, so a multi-line JSON detail fits on
            // the single detail= line. Any parse failure returns the text unchanged.
            using var document = JsonDocument.Parse(detail);
            return JsonSerializer.Serialize(document.RootElement, JsonOptions);
        }
        catch
        {
            return detail;
        }
    }
}
