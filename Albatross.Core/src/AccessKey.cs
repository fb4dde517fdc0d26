namespace Albatross.Core;

/// <summary>
/// L'identifiant de clé et la clé elle-même.
/// </summary>
public sealed record AccessKey(byte[] Id, byte[] Key);
