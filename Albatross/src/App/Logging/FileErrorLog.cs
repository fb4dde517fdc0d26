using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.Logging;

/// <summary>
/// Registro de errores en archivos JSONL bajo <c>&lt;dataDir&gt;/logs/</c>, uno por día local,
/// igual que la auditoría. Las escrituras del proceso se serializan; nunca lanza al escribir.
/// </summary>
public sealed class FileErrorLog : IErrorLog
{
    private static readonly JsonSerializerOptions JsonOptions = new() {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _dir;
    private readonly int _maxDaysToKeep;
    private readonly Lock _gate = new();
    private DateTime _rotatedOn;

    /// <param name="dataDirectory">La carpeta de datos; los archivos van en su carpeta <c>logs</c>.</param>
    /// <param name="maxDaysToKeep">Los archivos de días anteriores a este plazo se borran en la primera escritura de cada día; 0 o menos guarda todo.</param>
    public FileErrorLog(string dataDirectory, int maxDaysToKeep = 90)
    {
        _dir = Path.Combine(dataDirectory, "logs");
        _maxDaysToKeep = maxDaysToKeep;
    }

    public void Log(LogSeverity severity, string source, string message)
        => Write(new LogEntry(DateTimeOffset.Now, severity, source, message, null));

    public void LogException(LogSeverity severity, string source, string message, Exception ex)
        => Write(new LogEntry(DateTimeOffset.Now, severity, source, message, ex.ToString()));

    public IReadOnlyList<LogEntry> ReadRecent(int maxCount, LogSeverity? minSeverity = null)
    {
        var result = new List<LogEntry>();
        using (_gate.EnterScope())
        {
            if (!Directory.Exists(_dir)) return result;
            // File names sort by day, so reading newest files first stops as soon as enough entries are found.
            foreach (var file in Directory.GetFiles(_dir, "errores-*.jsonl").OrderDescending())
            {
                var lines = File.ReadAllLines(file);
                for (var i = lines.Length - 1; i >= 0 && result.Count < maxCount; i--)
                {
                    LogEntry? entry;
                    try { entry = JsonSerializer.Deserialize<LogEntry>(lines[i], JsonOptions); }
                    catch (JsonException) { continue; }
                    if (entry is not null && (minSeverity is null || entry.Severity >= minSeverity))
                        result.Add(entry);
                }
                if (result.Count >= maxCount) break;
            }
        }
        return result;
    }

    private void Write(LogEntry entry)
    {
        try
        {
            var json = JsonSerializer.Serialize(entry, JsonOptions);
            using (_gate.EnterScope())
            {
                Directory.CreateDirectory(_dir);
                File.AppendAllText(Path.Combine(_dir, $"errores-{DateTime.Now:yyyy-MM-dd}.jsonl"), json + Environment.NewLine);
                RotateOldFiles();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The error log has nowhere else to report its own write failure.
        }
    }

    // The cutoff moves only when the day does, so the folder is listed once a day rather than on
    // every write (a noisy serial line logs each unreadable frame).
    private void RotateOldFiles()
    {
        var today = DateTime.Now.Date;
        if (_maxDaysToKeep <= 0 || _rotatedOn == today) return;
        var cutoff = today.AddDays(-_maxDaysToKeep);
        foreach (var f in Directory.GetFiles(_dir, "errores-*.jsonl"))
        {
            var name = Path.GetFileNameWithoutExtension(f)["errores-".Length..];
            if (DateTime.TryParseExact(name, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var day) && day < cutoff)
            {
                try { File.Delete(f); } catch (IOException) { }
            }
        }
        _rotatedOn = today;
    }
}
