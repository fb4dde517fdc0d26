/*
 * Immutable value records: a three-string activation request and a two-string activation response.
 */
namespace Albatross.Core.Licensing;
public sealed record ActivationRequest(string Codigo, string CodigoEquipo, string Version);
public sealed record ActivationResponse(string Licencia, string Mensaje);
