/*
 * Immutable records nesting timestamped error entries inside a report with an optional licence,
 * plus a count-only reply.
 */
namespace Albatross.Core.Licensing;

using System;
using System.Collections.Generic;

/// <summary>
/// Detail is the only nullable entry field.
/// </summary>
public sealed record EntradaError(
    DateTimeOffset Timestamp,
    string Severity,
    string Source,
    string Message,
    string? Detail);

public sealed record ReporteErrores(
    string Equipo,
    string? Licencia,
    string Version,
    IReadOnlyList<EntradaError> Entradas);

public sealed record RespuestaErrores(int Aceptadas);
