/*
 * Imports three signal documents under fixed ids, reading each one from a JSON resource embedded
 * in this assembly.
 */
using System;
using System.IO;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Data.Signals.Migrations;

[Migration(333, "Configure default signals")]
class CreateDefaultSignals : IMigration
{
    public const string Description = "Automatically created";
    
    public void Apply(DocumentSession session)
    {
        session.Import("signal-m33301", LoadJson("Errors"));
        session.Import("signal-m33302", LoadJson("Warnings"));
        session.Import("signal-m33303", LoadJson("Exceptions"));
    }

    public static string LoadJson(string name)
    {
        var assembly = typeof(CreateDefaultSignals).Assembly;
        // The resource name is "Seq.Resources." plus the name plus ".json", so "Errors" reads
        // Seq.Resources.Errors.json. A missing resource throws.
        using var reader = new StreamReader(assembly.GetManifestResourceStream("Seq.Resources." + name + ".json") ?? throw new InvalidOperationException("Default signals missing."));
        return reader.ReadToEnd();
    }
}
