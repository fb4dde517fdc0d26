/*
 * Wraps a permission key string; equality and ToString both go by Key.
 */
namespace Albatross.Core.Security;

public readonly record struct Permission(string Key)
{
    public override string ToString() => Key;
}
