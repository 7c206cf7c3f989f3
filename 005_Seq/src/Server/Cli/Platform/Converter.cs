/*
 * Delegate that converts a value of type T into type TU.
 */
namespace Seq.Server.Cli.Platform
{
    delegate TU Converter<T, TU>(T t);
}
