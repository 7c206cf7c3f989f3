/*
 * Supplies a connection string, taken either from `--connection-string` or from all of standard
 * input when `--connection-string-stdin` is present.
 */
using Seq.Cli.Platform;

namespace Seq.Cli.Features;

class ConnectionStringFeature : CommandFeature
{
    string? _connectionString;
    bool _stdin;

    public override void Enable(OptionSet options)
    {
        options.Add("connection-string=", "The connection string to use", v => _connectionString = v);
        options.Add("connection-string-stdin", "Read the connection string from `STDIN`", _ => _stdin = true);
    }

    public string ReadConnectionString()
    {
        // The stdin flag takes precedence over the option value, and only input read from stdin is
        // trimmed; a null or blank result throws ArgumentException.
        var connectionString = _stdin ? Console.In.ReadToEnd().Trim() : _connectionString;
        return string.IsNullOrWhiteSpace(connectionString)
            ? throw new ArgumentException("A connection string must be specified with `--connection-string` or `--connection-string-stdin`.")
            : connectionString;
    }
}
