using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Albatross.Core.Audit;
using Albatross.Logging;

namespace Albatross.App.Audit;

/// <summary>
/// Appends audit events to JSONL files under <c>&lt;dataDir&gt;/auditoria/</c>,
/// one file per local calendar day. Writes within the process are serialized,
/// so lines are never interleaved.
/// </summary>
/// <remarks>
/// <para>
/// Records are deliberately small — only the columns needed to answer "who did what,
/// when" — and the file names follow the local machine's calendar day, computed at
/// the moment of recording. Use one instance per authenticated session: the user is
/// fixed at construction.
/// </para>
/// <para>
/// Old files are removed after each write. See <see cref="RotateOldFiles"/>.
/// </para>
/// </remarks>
public sealed class AuditLog {

    private static readonly JsonSerializerOptions JsonOptions = new() {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _auditDir;
    private readonly Guid _userId;
    private readonly string _userName;
    private readonly IErrorLog _errorLog;
    private readonly int _maxDaysToKeep;
    private readonly Lock _gate = new();

    /// <param name="dataDirectory">The data root; the files go under its <c>auditoria</c> folder.</param>
    /// <param name="userId">The logged-in user.</param>
    /// <param name="userName">The logged-in user's nombre, stored denormalized for quick display.</param>
    /// <param name="errorLog">Where a failure to write the audit trail itself is recorded (the audit cannot audit its own write failure).</param>
    /// <param name="maxDaysToKeep">Files older than this many days (by file name, local calendar) are deleted after each write. Pass <c>0</c> or less to keep everything indefinitely.</param>
    public AuditLog(string dataDirectory, Guid userId, string userName, IErrorLog? errorLog = null, int maxDaysToKeep = 365) {
        _auditDir = Path.Combine(dataDirectory, "auditoria");
        _userId = userId;
        _userName = string.IsNullOrWhiteSpace(userName) ? "(desconocido)" : userName;
        _errorLog = errorLog ?? NullErrorLog.Instance;
        _maxDaysToKeep = maxDaysToKeep;
    }

    /// <summary>Appends an event. Never throws — a failed audit write is recorded on the error log, not propagated.</summary>
    public Task RegistrarAsync(AuditCategoria categoria, string descripcion) {
        Registrar(categoria, descripcion);
        return Task.CompletedTask;
    }

    /// <summary>Synchronous form of <see cref="RegistrarAsync"/>.</summary>
    public void Registrar(AuditCategoria categoria, string descripcion) {
        try {
            // Serializing outside the lock keeps the locked section to the file work alone.
            var json = JsonSerializer.Serialize(AuditEvent.Crear(_userId, _userName, categoria, descripcion), JsonOptions);
            // Append and pruning share one lock so two writers in this process never interleave
            // lines or delete while appending.
            using (_gate.EnterScope()) {
                Directory.CreateDirectory(_auditDir);
                // The day is read at write time, so an instance open across midnight starts the
                // next file without being rebuilt.
                File.AppendAllText(PathForToday(), json + Environment.NewLine);
                RotateOldFiles();
            }
        } catch (Exception ex) {
            _errorLog.LogException(LogSeverity.Warning, "Auditoria", "No se pudo registrar el evento de auditoría", ex);
        }
    }

    private string PathForToday() => Path.Combine(_auditDir, $"auditoria-{DateTime.Now:yyyy-MM-dd}.jsonl");

    private void RotateOldFiles() {
        if (_maxDaysToKeep <= 0) {
            return;
        }
        // With 365 days kept, on 2025-03-10 the cutoff is 2024-03-10; files dated earlier than
        // that are deleted, that day itself is kept.
        var cutoff = DateTime.Now.Date.AddDays(-_maxDaysToKeep);
        foreach (var f in Directory.GetFiles(_auditDir, "auditoria-*.jsonl")) {
            // The prefix is stripped by length; the file pattern guarantees every match starts
            // with it.
            var name = Path.GetFileNameWithoutExtension(f)["auditoria-".Length..];
            // Names that are not an exact yyyy-MM-dd date, such as copies with suffixes, are never
            // deleted.
            if (DateTime.TryParseExact(name, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var day) && day < cutoff) {
                try {
                    File.Delete(f);
                } catch (IOException) {
                    // Best-effort: a file still held open by another process, or locked by AntiVirus, is skipped until the next pass.
                }
            }
        }
    }
}
