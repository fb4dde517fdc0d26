using System;

namespace Albatross.Core.Licensing;

/// Contenido de la licencia: qué equipo y qué cliente la habilita.
/// Se firma en forma canónica con `LicenseFormat.SerializePayload`.
public sealed record LicenseData(
    string Sos,            // SOS/número de operación vinculado a la licencia (trazabilidad)
    string CodigoEquipo,
    string RazonSocial,
    string Estacion,
    DateOnly Emision,
    DateOnly? Vencimiento, // null = licencia perpetua
    string[] Modulos
);
