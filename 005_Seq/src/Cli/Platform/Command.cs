/*
 * Base class for a CLI command. In the constructor, features and extra options register themselves
 * on one shared OptionSet. Invoke then parses the arguments and gathers errors, and it calls Run
 * only when there are none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Seq.Cli.Platform;

abstract class Command
{
    readonly List<CommandFeature> _features = new();

    public OptionSet Options { get; } = new();

    protected T Enable<T>() where T : CommandFeature, new()
    {
        return Enable(new T());
    }

    /// <summary>
    /// A feature's options are added as soon as it is enabled, so features enabled earlier come
    /// first in help output and in name lookup.
    /// </summary>
    protected T Enable<T>(T feature) where T : CommandFeature
    {
        feature.Enable(Options);
        _features.Add(feature);
        return feature;
    }

    public int Invoke(string[] args, TextWriter cout)
    {
        List<string> unrecognised;
        try
        {
            unrecognised = Options.Parse(args);
        }
        catch (Exception ex) when (ex is OptionException or ArgumentException)
        {
            cout.WriteLine(ex.Message);
            return 1;
        }

        // Errors from every feature and any leftover arguments are printed together before
        // returning 1, so the user sees all the problems at once.
        var errors = _features.SelectMany(f => f.Errors).ToList();
        if (unrecognised.Count != 0)
            errors.Add("Unrecognized arguments: " + string.Join(" ", unrecognised));

        if (errors.Count != 0)
        {
            foreach (var error in errors)
                cout.WriteLine(error);
            return 1;
        }

        return Run(cout);
    }

    protected abstract int Run(TextWriter cout);
}
