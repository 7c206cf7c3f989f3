/*
 * Callback that takes an option's key and value; both type parameters are contravariant.
 */
namespace Seq.Server.Cli.Platform
{
    delegate void OptionAction<in TKey, in TValue>(TKey key, TValue value);
}
