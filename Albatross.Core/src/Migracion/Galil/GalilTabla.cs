using System.Collections.Generic;
namespace Albatross.Core.Migracion.Galil;

/// <summary>
/// Describe la forma de una tabla exportada por Galil: encabezados, destino de import y formatos
/// de numeros que usa cada columna numerica.
/// </summary>
/// <param name="PalabrasClaveArchivo">
/// Claves de identificacion del xlsx (ej: <c>chasis</c>, <c>chofer</c>,
/// <c>transporte</c>, <c>producto</c>, <c>cliente</c>). Las matchea el dominio Core para decidir a qué
/// tabla de Albatross corresponde cada archivo, sin que el transporte (Galil.net) conozca los
/// destinos del dominio.
/// </param>
/// <param name="AplicaAPesaje">
/// Marca las tablas cuyos destinos se usan en el pesaje en balanza (modulos Chofer, Patente e
/// Informes). Cuando la licencia no habilita el modulo de pesaje, el importador las omite aunque la
/// base de Galil las traiga.
/// </param>
public sealed record GalilTabla(
    string Nombre,
    string ColumnaClave,
    DestinoGalil Destino,
    IReadOnlyList<string> Encabezados,
    IReadOnlyList<string> PalabrasClaveArchivo,
    bool AplicaAPesaje = false);
