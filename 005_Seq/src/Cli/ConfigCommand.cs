/*
 * Implements the `config` command, which reads an instance's Seq.json, then lists every field,
 * prints one, sets one or clears one, depending on the parsed options. The constructor registers
 * the instance-name and storage-path features and binds each option to a field, which Run reads
 * after parsing. Changes go back to the same file through SeqConfig.Write. Any exception is logged
 * to the console and becomes exit code 1.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config;
using Seq.Config.Settings;
using Seq.Diagnostics.Logging;
using Serilog;

namespace Seq.Cli
{
    [Command("config", "View and set fields in the Seq.json file; run with no arguments to list all fields")]
    class ConfigCommand : Command
    {
        /// <summary>
        /// Supplies the config file path and layout for the instance chosen on the command line.
        /// </summary>
        readonly StoragePathFeature _storagePath;
        string _key;
        string _value;
        bool _clear;
        bool _create;

        public ConfigCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            // The storage path depends on the instance name, so the name feature is enabled first
            // and passed in.
            _storagePath = Enable<StoragePathFeature>(new StoragePathFeature(instanceName));

            Options.Add(
                "k|key=",
                "The field, for example `api.listenUris`",
                k => _key = k);
            
            Options.Add(
                "v|value=",
                "The field value, comma-separated if multiple values are accepted; if not specified, the command will print the current value",
                v => _value = v);

            Options.Add(
                "c|clear",
                "Clear the field",
                _ => _clear = true);

            Options.Add(
                "create",
                "Create the config file if none exists",
                v => _create = true);
        }

        protected override int Run(TextWriter cout)
        {
            // Records the step being attempted so the failure message can name it; it stays "list"
            // until a key branch is chosen.
            var operation = "list";
            try
            {
                // With --create and no existing file, a default config is built in memory only; it
                // reaches disk through the Write calls below, which every branch makes when
                // --create is set.
                var config = _create && !File.Exists(_storagePath.ConfigFilePath)
                    ? SeqConfigInstaller.CreateDefaultConfig(_storagePath.Layout, new ListenUrisFeature())
                    : SeqConfig.Read(_storagePath.ConfigFilePath);

                if (_key != null)
                {
                    // Clear takes precedence over a value: when both are given, the value is
                    // ignored and the field is cleared.
                    if (_clear)
                    {
                        operation = "clear";
                        KeyValueSettings.Clear(config, _key);
                        SeqConfig.Write(_storagePath.ConfigFilePath, config);
                    }
                    else if (_value != null)
                    {
                        operation = "update";
                        KeyValueSettings.Set(config, _key, _value);
                        SeqConfig.Write(_storagePath.ConfigFilePath, config);
                    }
                    else
                    {
                        operation = "print";
                        Print(cout, config, _key);
                        // Printing alone leaves the file untouched unless --create asked for it to
                        // be written.
                        if (_create) SeqConfig.Write(_storagePath.ConfigFilePath, config);
                    }
                }
                else
                {
                    List(cout, config);
                    if (_create) SeqConfig.Write(_storagePath.ConfigFilePath, config);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Can't rely on file logging, as it might not be enabled even when logging should be working
                var logger = new LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
                logger.Fatal(ex, "Could not {Verb} config", operation);
                return 1;
            }
        }

        static void Print(TextWriter cout, SeqConfig config, string key)
        {
            if (cout == null) throw new ArgumentNullException(nameof(cout));
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (key == null) throw new ArgumentNullException(nameof(key));
            // An unknown key throws here; Run catches it, logs "Could not print config" and
            // returns 1.
            if (!KeyValueSettings.TryGetValue(config, key, out var value, out _))
                throw new ArgumentException("Option " + key + " not found");

            cout.WriteLine(value);
        }

        static void List(TextWriter cout, SeqConfig config)
        {
            // Each field becomes one key=value line; the third element of each tuple is not used.
            foreach (var (k, v, p) in KeyValueSettings.Inspect(config))
            {
                cout.WriteLine($"{k}={v}");
            }
        }
    }
}
