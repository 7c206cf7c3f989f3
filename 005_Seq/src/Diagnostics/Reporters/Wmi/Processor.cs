/*
 * Wraps a WMI management object and exposes selected Win32_Processor properties. Numeric
 * properties come in pairs: an Is...Null check, then a value that casts directly. Callers must
 * test the check first, because casting a null to uint throws.
 */
using System.Collections.Generic;
using System.Management;

namespace Seq.Diagnostics.Reporters.Wmi;

/// <summary>
/// An instance of the WMI class <c>Win32_Processor</c>. WMI is only available on Windows; elsewhere
/// <see cref="GetInstances"/> throws.
/// </summary>
class Processor
{
    readonly ManagementBaseObject _instance;

    Processor(ManagementBaseObject instance)
    {
        _instance = instance;
    }

    public static IEnumerable<Processor> GetInstances()
    {
        // Because this is an iterator, the query runs only on first enumeration. The
        // ManagementClass is disposed when enumeration finishes or is abandoned.
        using var processorClass = new ManagementClass("Win32_Processor");
        foreach (var instance in processorClass.GetInstances())
            yield return new Processor(instance);
    }

    /// <summary>
    /// The cast to string? passes a null property value through as null.
    /// </summary>
    public string? Caption => (string?)_instance["Caption"];

    public bool IsNumberOfCoresNull => _instance["NumberOfCores"] == null;
    /// <summary>
    /// Throws if the property is null, so check IsNumberOfCoresNull first.
    /// </summary>
    public uint NumberOfCores => (uint)_instance["NumberOfCores"];

    public bool IsNumberOfEnabledCoreNull => _instance["NumberOfEnabledCore"] == null;
    public uint NumberOfEnabledCore => (uint)_instance["NumberOfEnabledCore"];

    public bool IsNumberOfLogicalProcessorsNull => _instance["NumberOfLogicalProcessors"] == null;
    public uint NumberOfLogicalProcessors => (uint)_instance["NumberOfLogicalProcessors"];

    public bool IsMaxClockSpeedNull => _instance["MaxClockSpeed"] == null;
    public uint MaxClockSpeed => (uint)_instance["MaxClockSpeed"];
}
