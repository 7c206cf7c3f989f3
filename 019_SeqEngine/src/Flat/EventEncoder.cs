/*
 * Converts between a StructuredEvent and a FlatEvent, which is a storage key plus a serialized
 * dictionary of values. Encode writes each envelope field under a short '@'-prefixed key, leaving
 * out null or default values, and writes user properties beside them. Decode reads those keys
 * back, fills in the defaults that Encode left out, and passes the remaining entries through
 * PropertySchema. The event timestamp is never stored in the value: Decode derives it from the
 * key, so the key and value must stay paired.
 */
using Flare;
using Seq.Engine.Storage;
using Seq.Engine.Structured;

namespace Seq.Engine.Flat;

public static class EventEncoder
{
	const string ImpliedInformationLevel = "Information";
	const string ImpliedInternalSpanKind = "Internal";

	public static class EnvelopeProperties
	{
		const string Timestamp = "@t"; // Derived from key.
		public const string Message = "@m";
		public const string MessageTemplate = "@mt";
		public const string Level = "@l";
		public const string Exception = "@x";
		public const string EventType = "@i";
		public const string Renderings = "@r";
		public const string TraceId = "@tr";
		public const string SpanId = "@sp";
		public const string ResourceAttributes = "@ra";
		public const string ScopeAttributes = "@sa";
		public const string SpanStart = "@st";
		public const string ParentSpanId = "@ps";
		public const string SpanKind = "@sk";
		public const string SpanLinks = "@sl";
		public const string Definitions = "@d";

		/// <summary>
		/// Decode uses this set to tell envelope keys from user properties. Any new envelope key
		/// must be added here, or it will come back from Decode as an extra property.
		/// </summary>
		public static readonly HashSet<string> All =
		[
			Timestamp,
			Message,
			MessageTemplate,
			Level,
			Exception,
			EventType,
			Renderings,
			TraceId,
			SpanId,
			ResourceAttributes,
			ScopeAttributes,
			SpanStart,
			ParentSpanId,
			SpanKind,
			SpanLinks,
			Definitions
		];
	}

	public static FlatEvent Encode(StructuredEvent structured)
	{
		// The positional deconstruction must follow the order of StructuredEvent's Deconstruct,
		// because any misordered variable silently swaps fields of compatible types.
		var (key, eventType, level, exception, rendered, messageTemplate, properties, renderings, traceId, spanId, resourceAttributes, scopeAttributes, spanStart, parentSpanId, spanKind, spanLinks, definitions, schema) = structured;

		var flat = new Dictionary<string, object?>();

		// The event type is stored as a decimal, and Decode expects it back as a decimal before
		// narrowing it to uint.
		if (eventType != null) flat.Add(EnvelopeProperties.EventType, (decimal)eventType);

		// Example: a Stream event with level "information" stores no @l, and Decode then reports
		// "Information". A Series event keeps "Information" explicitly. Blank levels are never
		// stored.
		if (!string.IsNullOrWhiteSpace(level) &&
		    (schema == StorageSchema.Series || // The standard information level is designated by the absence of a level
		     !string.Equals(ImpliedInformationLevel, level, StringComparison.OrdinalIgnoreCase)))
			flat.Add(EnvelopeProperties.Level, level);

		if (exception != null) flat.Add(EnvelopeProperties.Exception, exception);

		if (rendered != null) flat.Add(EnvelopeProperties.Message, rendered);

		if (messageTemplate != null)
		{
			flat.Add(EnvelopeProperties.MessageTemplate, messageTemplate);
			// Renderings are stored only alongside a template, which matches Decode, where
			// renderings are dropped when there is no template. An existing string array is stored
			// as is rather than copied.
			if (renderings != null) flat.Add(EnvelopeProperties.Renderings, renderings as string[] ?? renderings.ToArray());
		}

		foreach (var (propertyName, propertyValue) in properties)
		{
			// A property named "@m" is stored as "@@m", so it cannot collide with an envelope key;
			// Decode strips one '@'. Duplicate names throw from Add.
			if (propertyName.StartsWith('@'))
				flat.Add($"@{propertyName}", propertyValue);
			else
				flat.Add(propertyName, propertyValue);
		}

		if (traceId != null) flat.Add(EnvelopeProperties.TraceId, traceId);
		if (spanId != null) flat.Add(EnvelopeProperties.SpanId, spanId);
		if (resourceAttributes != null) flat.Add(EnvelopeProperties.ResourceAttributes, resourceAttributes);
		if (scopeAttributes != null) flat.Add(EnvelopeProperties.ScopeAttributes, scopeAttributes);
		
		// The span start is stored as raw ticks with no kind, and Decode rebuilds it as a UTC
		// DateTime.
		if (spanStart != null) flat.Add(EnvelopeProperties.SpanStart, spanStart.Value.Ticks);

		if (parentSpanId != null) flat.Add(EnvelopeProperties.ParentSpanId, parentSpanId);

		// An empty link list is treated the same as no links, so it decodes as null.
		if (spanLinks is { Count: > 0 }) flat.Add(EnvelopeProperties.SpanLinks, spanLinks);

		// Example: "internal" in any case is omitted; "Server" is stored as given.
		if (!string.IsNullOrWhiteSpace(spanKind) && !string.Equals(ImpliedInternalSpanKind, spanKind, StringComparison.OrdinalIgnoreCase))
			flat.Add(EnvelopeProperties.SpanKind, spanKind);

		if (definitions != null) flat.Add(EnvelopeProperties.Definitions, definitions);

		// The timestamp is not serialized here because Decode recovers it from the key.
		var value = Serializer.Serialize(flat);
		return new FlatEvent(key, value);
	}

	/// <summary>
	/// Reverses <see cref="Encode"/>.
	/// </summary>
	public static StructuredEvent Decode(FlatEvent flat) => Decode(flat.Key, flat.Value.AsSpan());

	public static StructuredEvent Decode(Key key, ReadOnlySpan<byte> value) => Decode(key, Serializer.Deserialize(value));

	public static StructuredEvent Decode(Key key, IReadOnlyDictionary<string, object?> value)
	{
		IReadOnlyDictionary<string, object?>? definitions = null;
		// Definitions are read first, because whether they are present decides the default level
		// below.
		if (value.TryGetValue(EnvelopeProperties.Definitions, out var rawDefinitions))
			definitions = rawDefinitions as IReadOnlyDictionary<string, object?>;
		// A stored value that is not a decimal becomes event type 0 instead of null.
		uint? eventType = value.TryGetValue(EnvelopeProperties.EventType, out var rawEventType) ? (uint)(rawEventType as decimal?).GetValueOrDefault() : null;
		// Three cases apply. With @l present, a non-string value falls back to "Information". With
		// @l absent, the level is null when definitions exist and "Information" otherwise.
		var level = value.TryGetValue(EnvelopeProperties.Level, out var rawLevel) ? rawLevel as string ?? ImpliedInformationLevel : definitions != null ? null : ImpliedInformationLevel;
		var exception = value.TryGetValue(EnvelopeProperties.Exception, out var rawException) ? rawException as string : null;
		var messageTemplate = value.TryGetValue(EnvelopeProperties.MessageTemplate, out var rawMessageTemplate) ? rawMessageTemplate as string : null;
		// If there is no usable @m, the message template stands in as the message, so a
		// template-only event still has text.
		var message = value.TryGetValue(EnvelopeProperties.Message, out var rawRendered) ? rawRendered as string ?? messageTemplate : messageTemplate;

		var rest = new Dictionary<string, object?>();
		// Every key in All is skipped here, including ones that are not otherwise read, so
		// envelope keys never leak into the user properties.
		foreach (var (k, v) in value)
		{
			// Property names beginning with '@' carry an additional '@' prefix in the serialized event.
			if (!EnvelopeProperties.All.Contains(k))
				rest.Add(k.StartsWith('@') ? k.Substring(1) : k, v);
		}

		SchematicProperties? data = null;
		// With no user properties left, data stays null instead of holding an empty schema.
		if (rest.Count > 0)
		{
			PropertySchema.FromDictionary(rest, out var schema, out var values);
			data = new SchematicProperties(schema, values);
		}

		IReadOnlyList<string>? renderings = null;
		if (value.TryGetValue(EnvelopeProperties.Renderings, out var rawRenderings))
		{
			// Non-string entries are dropped silently, and renderings without a template are
			// discarded entirely.
			if (rawRenderings is object?[] renderingsArray && messageTemplate != null)
			{
				renderings = renderingsArray.OfType<string>().ToArray();
			}
		}

		var traceId = value.TryGetValue(EnvelopeProperties.TraceId, out var rawTraceId) ? rawTraceId as string : null;
		var spanId = value.TryGetValue(EnvelopeProperties.SpanId, out var rawSpanId) ? rawSpanId as string : null;
		var resourceAttributes = value.TryGetValue(EnvelopeProperties.ResourceAttributes, out var rawResourceAttributes) ? rawResourceAttributes as IReadOnlyDictionary<string, object?> : null;
		var scopeAttributes = value.TryGetValue(EnvelopeProperties.ScopeAttributes, out var rawScopeAttributes) ? rawScopeAttributes as IReadOnlyDictionary<string, object?> : null;

		DateTime? spanStart = null;
		if (value.TryGetValue(EnvelopeProperties.SpanStart, out var rawSpanStart))
		{
			// Only a decimal is accepted as the tick count; any other stored type leaves the span
			// start null.
			if (rawSpanStart is decimal rawSpanStartDecimal)
			{
				spanStart = new DateTime((long)rawSpanStartDecimal, DateTimeKind.Utc);
			}
		}
		
		var parentSpanId = value.TryGetValue(EnvelopeProperties.ParentSpanId, out var rawParentSpan) ? rawParentSpan as string : null;
		// Example: a missing @sk with a span start gives "Internal", while a missing @sk with no
		// span start gives null.
		var spanKind = value.TryGetValue(EnvelopeProperties.SpanKind, out var rawSpanKind) ? rawSpanKind as string ?? ImpliedInternalSpanKind : spanStart != null ? ImpliedInternalSpanKind : null;
		
		IReadOnlyList<object?>? spanLinks = null;
		if (value.TryGetValue(EnvelopeProperties.SpanLinks, out var rawSpanLinks))
			spanLinks = rawSpanLinks as IReadOnlyList<object?>;

		var timestamp = FlareConvert.TimestampFromKey(key);
		return new StructuredEvent(timestamp, key.Little, eventType, level, exception, message, messageTemplate, data, renderings, traceId, spanId, resourceAttributes, scopeAttributes, spanStart, parentSpanId, spanKind, spanLinks, definitions);
	}
}
