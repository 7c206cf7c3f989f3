/*
 * Holds an immutable, Serilog-facing view of a stored event and renders its message. Values arrive
 * wrapped in LogEventPropertyObjectValue. At render time, scalars keep that wrapper so
 * format-specific renderings still apply. Collections are rebuilt recursively into Serilog's
 * structure, dictionary and sequence values, which the template renderer understands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Serilog.Events;

namespace Seq.Storage.Serilog
{
    public class SerilogEvent
    {
        private readonly Guid _id;
        private readonly DateTimeOffset _timestamp;
        private readonly MessageTemplate _messageTemplate;
        private readonly uint _messageTemplateHash;
        private readonly LogEventLevel _level;
        private readonly IEnumerable<LogEventProperty> _properties;
        private readonly string _exception;

        public SerilogEvent(
            Guid id,
            DateTimeOffset timestamp,
            MessageTemplate messageTemplate,
            IEnumerable<LogEventProperty> properties,
            uint messageTemplateHash,
            LogEventLevel level,
            string exception)
        {
            if (messageTemplate == null) throw new ArgumentNullException("messageTemplate");
            if (properties == null) throw new ArgumentNullException("properties");

            _id = id;
            _timestamp = timestamp;
            _messageTemplate = messageTemplate;
            _messageTemplateHash = messageTemplateHash;
            _level = level;
            // Copying to an array fixes the property set, so a lazy query passed in runs only
            // once.
            _properties = properties.ToArray();
            _exception = exception;
        }

        public string EventType
        {
            // For example, a hash of 255 gives "$000000FF".
            get { return ("$" + MessageTemplateHash.ToString("X8")).ToUpper(); }
        }

        public DateTimeOffset Timestamp
        {
            get { return _timestamp; }
        }

        public MessageTemplate MessageTemplate
        {
            get { return _messageTemplate; }
        }

        public IEnumerable<LogEventProperty> Properties
        {
            get { return _properties; }
        }

        public uint MessageTemplateHash
        {
            get { return _messageTemplateHash; }
        }

        public LogEventLevel Level
        {
            get { return _level; }
        }

        public string Exception
        {
            get { return _exception; }
        }

        public Guid Id
        {
            get { return _id; }
        }

        public string RenderMessage()
        {
            // Every property value must be a LogEventPropertyObjectValue, or the cast throws;
            // duplicate property names make ToDictionary throw.
            var properties = Properties.Select(p => CreateProperty(p.Name, (LogEventPropertyObjectValue)p.Value))
                .ToDictionary(p => p.Name, p => p.Value);

            return MessageTemplate.Render(properties);
        }

        static LogEventProperty CreateProperty(string name, LogEventPropertyObjectValue value)
        {
            // Strings are tested first because string is itself IEnumerable and must stay scalar;
            // only collections are unwrapped and converted.
            if (value.ObjectValue is string || !(value.ObjectValue is IEnumerable))
                return new LogEventProperty(name, value);

            return new LogEventProperty(name, CreatePropertyValue(value.ObjectValue));
        }

        static LogEventPropertyValue CreatePropertyValue(object value)
        {
            // A string-keyed dictionary becomes a structure. Its "$typeTag" entry, if it is a
            // string, becomes the type tag and is left out of the properties.
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                object tag;
                dictionary.TryGetValue("$typeTag", out tag);
                return new StructureValue(
                    dictionary
                        .Where(kvp => kvp.Key != "$typeTag")
                        .Select(kvp => new LogEventProperty(kvp.Key, CreatePropertyValue(kvp.Value))), tag as string);
            }

            var nonGenericDictionary = value as IDictionary;
            if (nonGenericDictionary != null)
            {
                // Keys are converted recursively and cast to ScalarValue, so each key must itself
                // convert to a scalar.
                return new DictionaryValue(
                    nonGenericDictionary.Keys.Cast<object>()
                        .Select(k => new KeyValuePair<ScalarValue, LogEventPropertyValue>(
                            (ScalarValue)CreatePropertyValue(k), CreatePropertyValue(nonGenericDictionary[k]))));
            }

            if (value is string || !(value is IEnumerable))
                return new ScalarValue(value);

            // Any other enumerable becomes a sequence, with each element converted recursively;
            // e.g. [1, "a"] yields two ScalarValues.
            return new SequenceValue(((IEnumerable)value).Cast<object>().Select(CreatePropertyValue));
        }
    }
}
