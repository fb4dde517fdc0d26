namespace Albatross.Core.Tickets;

/// <summary>Un dato etiquetado de la planilla (encabezado, campo del medio rol o exportación).</summary>
public sealed record SheetField(string Label, string Value);

/// <summary>Una fila de pesos de la planilla (Bruto - Tara = Neto): la etiqueta y su valor principal.</summary>
public sealed record SheetWeight(string Label, string Value, bool Destacado = false);
