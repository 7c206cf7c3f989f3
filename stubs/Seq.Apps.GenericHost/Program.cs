// Stand-in for the app host program that runs plug-in apps out of process (an outside program, not
// in this repository). Run in an app package's folder, `app define` writes the definition of the
// app found in the folder's assemblies to STDOUT, and `app run` attaches the app's reactor to this
// host: settings come from SEQ_APP_SETTING_* variables, events arrive one compact JSON document a
// line on STDIN, and the reactor's log goes to STDERR in the same format.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Seq.Apps;
using Seq.Apps.LogEvents;
using Serilog;
using Serilog.Formatting.Compact;

if (args is not ["app", "define" or "run", ..])
{
    Console.Error.WriteLine("Usage: Seq.Apps.GenericHost app define|run [<reactor type name>]");
    return 1;
}

var reactorType = FindReactorType(Environment.CurrentDirectory, args.Length > 2 ? args[2] : null);
if (reactorType == null)
{
    Console.Error.WriteLine("No app type was found in " + Environment.CurrentDirectory);
    return 1;
}

var settingProperties = reactorType.GetProperties()
    .Select(p => (Property: p, Setting: p.GetCustomAttribute<SeqAppSettingAttribute>()))
    .Where(p => p.Setting != null)
    .ToList();

if (args[1] == "define")
{
    var app = reactorType.GetCustomAttribute<SeqAppAttribute>()!;
    var settings = new JsonObject();
    foreach (var (property, setting) in settingProperties)
    {
        settings[property.Name] = new JsonObject
        {
            ["displayName"] = setting!.DisplayName ?? property.Name,
            ["helpText"] = setting.HelpText,
            ["isOptional"] = setting.IsOptional,
            ["inputType"] = InputType(setting.InputType, property.PropertyType)
        };
    }

    var definition = new JsonObject
    {
        ["name"] = app.Name,
        ["description"] = app.Description,
        ["allowReprocessing"] = app.AllowReprocessing,
        ["platform"] = new JsonObject { ["hosted-dotnet"] = new JsonObject { ["seqAppTypeName"] = reactorType.FullName } },
        ["capabilities"] = new JsonArray(),
        ["settings"] = settings
    };
    Console.WriteLine(definition.ToJsonString());
    return 0;
}

using var logger = new LoggerConfiguration()
    .MinimumLevel.Verbose()
    .WriteTo.Sink(new StandardErrorSink())
    .CreateLogger();

var reactor = (Reactor)Activator.CreateInstance(reactorType)!;
var values = new Dictionary<string, string>();
foreach (var (property, _) in settingProperties)
{
    var value = Environment.GetEnvironmentVariable("SEQ_APP_SETTING_" + property.Name.ToUpperInvariant());
    if (string.IsNullOrEmpty(value))
        continue;
    values[property.Name] = value;
    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
    property.SetValue(reactor, Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
}

var storagePath = Environment.GetEnvironmentVariable("SEQ_APP_STORAGEPATH") ?? Environment.CurrentDirectory;
reactor.Attach(new GenericAppHost(
    new App(Environment.GetEnvironmentVariable("SEQ_APP_ID") ?? "", Environment.GetEnvironmentVariable("SEQ_APP_TITLE") ?? "", values, storagePath),
    new Host([Environment.GetEnvironmentVariable("SEQ_INSTANCE_BASEURI") ?? ""], Environment.GetEnvironmentVariable("SEQ_INSTANCE_NAME")),
    logger,
    storagePath));

var subscriber = reactor as ISubscribeTo<LogEventData>;
string? line;
while ((line = Console.In.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line) || subscriber == null)
        continue;

    try
    {
        subscriber.On(ToEvent(JsonNode.Parse(line)!.AsObject()));
    }
    catch (Exception ex)
    {
        logger.Error(ex, "The app failed to process an event");
    }
}

(reactor as IDisposable)?.Dispose();
return 0;

static Type? FindReactorType(string folder, string? typeName)
{
    foreach (var file in Directory.GetFiles(folder, "*.dll"))
    {
        Assembly assembly;
        try
        {
            assembly = Assembly.LoadFrom(file);
        }
        catch (Exception ex) when (ex is BadImageFormatException or FileLoadException)
        {
            continue;
        }

        var types = assembly.GetExportedTypes().Where(t => typeof(Reactor).IsAssignableFrom(t) && !t.IsAbstract);
        var found = string.IsNullOrWhiteSpace(typeName)
            ? types.FirstOrDefault(t => t.GetCustomAttribute<SeqAppAttribute>() != null)
            : types.FirstOrDefault(t => t.FullName == typeName);
        if (found != null)
            return found;
    }

    return null;
}

static string InputType(SettingInputType inputType, Type propertyType)
{
    if (inputType != SettingInputType.Auto)
        return inputType.ToString();

    var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
    return type == typeof(bool) ? "Checkbox" :
        type == typeof(int) || type == typeof(long) ? "Integer" :
        type == typeof(decimal) || type == typeof(double) ? "Decimal" :
        "Text";
}

static Event<LogEventData> ToEvent(JsonObject clef)
{
    var timestamp = DateTimeOffset.Parse((string)clef["@t"]!, System.Globalization.CultureInfo.InvariantCulture);
    // Each property value is handed over as its raw JSON text, so a string arrives with its quotes
    // and an object as unparsed JSON, whereas the real apps API gives apps decoded values.
    var properties = clef
        .Where(p => !p.Key.StartsWith('@'))
        .ToDictionary(p => p.Key, p => (object)(p.Value?.ToJsonString() ?? "null"));
    var data = new LogEventData
    {
        Id = (string?)clef["@seqid"],
        Level = Enum.TryParse<Seq.Apps.LogEvents.LogEventLevel>((string?)clef["@l"], true, out var level) ? level : Seq.Apps.LogEvents.LogEventLevel.Information,
        LocalTimestamp = timestamp,
        MessageTemplate = (string?)clef["@mt"],
        RenderedMessage = (string?)clef["@m"] ?? (string?)clef["@mt"],
        Exception = (string?)clef["@x"],
        Properties = properties
    };
    var eventType = clef["@i"] is JsonValue i && uint.TryParse((string?)i, System.Globalization.NumberStyles.HexNumber, null, out var parsed) ? parsed : 0u;
    return new Event<LogEventData>(data.Id ?? "", eventType, timestamp.UtcDateTime, data);
}

class GenericAppHost(App app, Host host, ILogger logger, string storagePath) : IAppHost
{
    public App App { get; } = app;
    public Host Host { get; } = host;
    public ILogger Logger { get; } = logger;
    public string StoragePath { get; } = storagePath;
}

class StandardErrorSink : Serilog.Core.ILogEventSink
{
    readonly CompactJsonFormatter _formatter = new();

    public void Emit(Serilog.Events.LogEvent logEvent)
    {
        lock (_formatter)
        {
            _formatter.Format(logEvent, Console.Error);
            Console.Error.Flush();
        }
    }
}
