namespace Albatross.Logging;

/// <summary>Gravedad de una entrada del registro de errores; ordenada, se usa como mínimo al leer.</summary>
public enum LogSeverity { Info, Warning, Error, Critical }

/// <summary>Una entrada del registro de errores. <see cref="Detail"/> lleva el texto de la excepción, si hubo.</summary>
public sealed record LogEntry(DateTimeOffset Timestamp, LogSeverity Severity, string Source, string Message, string? Detail);

/// <summary>Registro de errores de la app: lo escriben los servicios y lo leen la pantalla de registros y el envío de errores.</summary>
public interface IErrorLog
{
    void Log(LogSeverity severity, string source, string message);

    void LogException(LogSeverity severity, string source, string message, Exception ex);

    /// <summary>Las <paramref name="maxCount"/> entradas más recientes (la más nueva primero), de gravedad
    /// <paramref name="minSeverity"/> o mayor cuando se indica.</summary>
    IReadOnlyList<LogEntry> ReadRecent(int maxCount, LogSeverity? minSeverity = null);
}

/// <summary>Registro que descarta todo: el valor por defecto cuando no se pasa uno.</summary>
public sealed class NullErrorLog : IErrorLog
{
    public static NullErrorLog Instance { get; } = new();

    private NullErrorLog() { }

    public void Log(LogSeverity severity, string source, string message) { }

    public void LogException(LogSeverity severity, string source, string message, Exception ex) { }

    public IReadOnlyList<LogEntry> ReadRecent(int maxCount, LogSeverity? minSeverity = null) => [];
}
