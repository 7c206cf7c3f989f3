/*
 * Whether a command-line option takes no value, an optional one, or a required one.
 */
namespace Seq.Server.Cli.Platform
{
    internal enum OptionValueType
    {
        None,
        Optional,
        Required
    }
}
