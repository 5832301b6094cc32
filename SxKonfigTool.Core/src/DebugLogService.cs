/*
 * Appends debug lines to one CSV-style file per day in a fixed directory, with the file named from
 * the clock's date. Enable stores a context callback and turns logging on. While logging is on,
 * Write and WriteSerialData pass their text to WriteCore. The write methods that take the lock
 * share one lock, so their lines do not interleave within this instance. Each line holds the
 * timestamp, the context's interface, port, baud rate and connection state, then the category and
 * the text. The first write to a missing or empty file begins it with a system-information row.
 */
using System.Runtime.InteropServices;

namespace SxKonfigTool.Core;

public sealed class DebugLogService
{
    private readonly string _directory;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _sync = new();
    /// <summary>
    /// This empty context is used until Enable supplies a provider; Disable leaves the last
    /// provider in place.
    /// </summary>
    private Func<DebugLogContext> _contextProvider = () => new DebugLogContext(string.Empty, string.Empty, string.Empty, false);

    public DebugLogService(string directory, Func<DateTimeOffset>? clock = null)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Ein Logverzeichnis muss angegeben werden.", nameof(directory));
        }

        // The path is resolved once against the current directory, so a later change of working
        // directory does not move the log.
        _directory = Path.GetFullPath(directory);
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public bool IsEnabled { get; private set; }
    /// <summary>
    /// This is recomputed on each read, so after midnight it names the next day's file even before
    /// that file exists.
    /// </summary>
    public string CurrentLogPath => GetLogPath(_clock());

    public void Enable(Func<DebugLogContext> contextProvider)
    {
        ArgumentNullException.ThrowIfNull(contextProvider);

        lock (_sync)
        {
            _contextProvider = contextProvider;
            IsEnabled = true;
            WriteCore("Debug-Log", "aktiviert");
        }
    }

    public void Disable()
    {
        lock (_sync)
        {
            // Because of this check a second Disable writes nothing; Enable has no such check and
            // logs "aktiviert" on every call.
            if (!IsEnabled) return;
            WriteCore("Debug-Log", "deaktiviert");
            IsEnabled = false;
        }
    }

    public void Write(string category, string information, Exception? exception = null)
    {
        lock (_sync)
        {
            if (!IsEnabled) return;
            var text = exception is null ? information : $"{information} | {exception}";
            WriteCore(category, text);
        }
    }

    public void WriteSerialData(SerialDataDirection direction, ReadOnlyMemory<byte> data)
    {
        var prefix = direction == SerialDataDirection.Sent ? "TX" : "RX";
        // Example: the bytes 0x01 and 0xAB become "01 AB", and an empty buffer is logged as
        // "(leer)" with Bytes=0. The hex text is built even while logging is off, and Write then
        // drops it.
        var hex = data.IsEmpty ? "(leer)" : BitConverter.ToString(data.ToArray()).Replace('-', ' ');
        Write("Schnittstellendaten", $"{prefix}; Bytes={data.Length}; Hex={hex}");
    }

    private void WriteCore(string category, string information)
    {
        var now = _clock();
        var path = GetLogPath(now);
        EnsureFile(path, now);
        var context = _contextProvider();
        var values = new[]
        {
            now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"),
            context.InterfaceName,
            context.ComPort,
            context.BaudRate,
            context.IsConnected ? "aktiv" : "getrennt",
            category,
            information
        };
        var line = string.Join(',', values.Select(Escape)) + Environment.NewLine;
        File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
    }

    private void EnsureFile(string path, DateTimeOffset now)
    {
        Directory.CreateDirectory(_directory);
        // An existing non-empty file is kept; a missing or zero-length file is (re)written with
        // the header row, so each day's file gets the row once.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return;
        var systemInfo = string.Join("; ",
            "PC-Name=" + Environment.MachineName,
            "Windows-Version=" + RuntimeInformation.OSDescription,
            $"Runtime={RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})");
        var values = new[]
        {
            now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"), string.Empty, string.Empty, string.Empty,
            "getrennt", "System", systemInfo
        };
        // Only this initial write emits a UTF-8 BOM; WriteCore appends without one, so the BOM
        // stays at the start of the file.
        File.WriteAllText(path, string.Join(',', values.Select(Escape)) + Environment.NewLine,
            new System.Text.UTF8Encoding(true));
    }

    private string GetLogPath(DateTimeOffset timestamp) =>
        Path.Combine(_directory, $"Debug-{timestamp:yyMMdd}.log");

    private static string Escape(string value)
    {
        var safe = (value ?? string.Empty)
            .Replace("\r\n", " | ")
            .Replace('\r', ' ')
            .Replace('\n', ' ');
        // Every field is quoted, inner quotes are doubled and null becomes an empty string.
        // Example: ab"c becomes "ab""c", and a CR LF becomes " | ", so each entry stays on one
        // line.
        return "\"" + safe.Replace("\"", "\"\"") + "\"";
    }
}
