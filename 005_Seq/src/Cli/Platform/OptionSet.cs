/*
 * Holds one command's options and turns an argument list into calls to their actions. Each Option
 * takes its names and value kind from its prototype string. Parse walks the arguments in order,
 * runs the matching option's action and returns whatever it could not match. The writer methods
 * lay out the help text from the same options.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Seq.Cli.Platform;

class Option
{
    public Option(string prototype, string description, Action<string> action, FeatureVisibility visibility)
    {
        Prototype = prototype;
        Description = description;
        Action = action;
        Visibility = visibility;
        // For the prototype `o=|output=` the names are `o` and `output`; the value kind comes only
        // from the prototype's last character, so all aliases share it.
        Names = prototype.Split('|').Select(n => n.TrimEnd('=', ':')).ToArray();
        OptionValueType = prototype.EndsWith('=') ? OptionValueType.Required :
            prototype.EndsWith(':') ? OptionValueType.Optional :
            OptionValueType.None;
    }

    public string Prototype { get; }
    public string Description { get; }
    public Action<string> Action { get; }
    public FeatureVisibility Visibility { get; }
    public string[] Names { get; }
    public OptionValueType OptionValueType { get; }
}

class OptionException : Exception
{
    public OptionException(string message) : base(message) { }
}

/// <summary>
/// Options of the form <c>-n value</c>, <c>--name value</c>, <c>--name=value</c>; a name with a
/// trailing <c>=</c> in its prototype takes a value, with <c>:</c> may take one, else it is a flag.
/// </summary>
class OptionSet : IEnumerable<Option>
{
    readonly List<Option> _options = new();

    public int Count => _options.Count;

    public OptionSet Add(string prototype, string description, Action<string> action, FeatureVisibility visibility = FeatureVisibility.Visible, bool hidden = false)
    {
        // When the hidden flag is true, it overrides whatever visibility was passed.
        _options.Add(new Option(prototype, description, action, hidden ? FeatureVisibility.Hidden : visibility));
        return this;
    }

    public List<string> Parse(IEnumerable<string> arguments)
    {
        var unprocessed = new List<string>();
        var args = arguments.ToList();
        for (var i = 0; i < args.Count; ++i)
        {
            var arg = args[i];
            // Words that do not start with a dash, and a lone `-`, go back to the caller as
            // unprocessed rather than being read as values.
            if (arg.Length < 2 || arg[0] != '-')
            {
                unprocessed.Add(arg);
                continue;
            }

            // Any number of leading dashes is removed, so `-key`, `--key` and `---key` all look up
            // `key`.
            var name = arg.TrimStart('-');
            string? value = null;
            // The split happens at the first `=` or `:`, so `--key=a=b` gives the name `key` and
            // the value `a=b`; a separator at position 0 is ignored.
            var separator = name.IndexOfAny(new[] { '=', ':' });
            if (separator > 0)
            {
                value = name.Substring(separator + 1);
                name = name.Substring(0, separator);
            }

            var option = _options.FirstOrDefault(o => o.Names.Contains(name));
            if (option == null)
            {
                // An unknown option is returned to the caller along with stray words instead of
                // raising an error here.
                unprocessed.Add(arg);
                continue;
            }

            if (option.OptionValueType == OptionValueType.None)
            {
                if (value != null)
                    throw new OptionException($"The option `{name}` does not take a value.");
                // A flag's action receives the option's own name as its value.
                option.Action(name);
                continue;
            }

            if (value == null && option.OptionValueType == OptionValueType.Required)
            {
                if (i + 1 == args.Count)
                    throw new OptionException($"A value must be supplied for the option `{name}`.");
                // A required value not attached with a separator is taken from the next argument,
                // even when that argument starts with a dash.
                value = args[++i];
            }

            // An optional value that was not attached arrives as an empty string; it is never
            // taken from the next argument.
            option.Action(value ?? "");
        }

        return unprocessed;
    }

    public void WriteOptionPrototype(TextWriter output, Option option, ref int written, bool markdown)
    {
        // One-character names get a single dash and longer names get two, giving for example `-k,
        // --key=VALUE`.
        var parts = option.Names.Select(n => (n.Length == 1 ? "-" : "--") + n).ToList();
        var text = string.Join(", ", parts);
        if (option.OptionValueType == OptionValueType.Required)
            text += "=VALUE";
        else if (option.OptionValueType == OptionValueType.Optional)
            text += "[=VALUE]";
        if (markdown)
            text = "`" + text + "`";
        output.Write(text);
        written += text.Length;
    }

    public void WriteOptionDescriptions(TextWriter output)
    {
        foreach (var option in _options.Where(o => o.Visibility != FeatureVisibility.Hidden))
        {
            var written = 2;
            output.Write("  ");
            WriteOptionPrototype(output, option, ref written, false);
            // Descriptions start at column 30: `  --connection-string=VALUE` reaches 27, so 3
            // spaces follow. A prototype that reaches 30 or beyond puts its description on the
            // next line, indented 30 spaces.
            output.Write(written < 30 ? new string(' ', 30 - written) : "\n" + new string(' ', 30));
            output.WriteLine(option.Description);
        }
    }

    public IEnumerator<Option> GetEnumerator() => _options.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
