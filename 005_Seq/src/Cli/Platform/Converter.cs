/*
 * Delegate mapping a value of type T to a TU.
 */
namespace Seq.Cli.Platform;

delegate TU Converter<T, TU>(T t);
