/*
 * Option callback taking key and value, plus option value arity.
 */
namespace Seq.Cli.Platform;

delegate void OptionAction<in TKey, in TValue>(TKey key, TValue value);

enum OptionValueType { None, Optional, Required }
