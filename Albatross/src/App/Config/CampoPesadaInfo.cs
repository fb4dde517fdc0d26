namespace Albatross.App.Config;

/// <summary>Un campo opcional de la plantilla de pesada (ver <see cref="CamposPesadaCatalogo"/>).</summary>
/// <param name="Clave">Clave del campo en la plantilla de pesada.</param>
/// <param name="Etiqueta">Como figura en el selector.</param>
public sealed record CampoPesadaInfo(string Clave, string Etiqueta);
