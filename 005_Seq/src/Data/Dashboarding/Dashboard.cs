/*
 * Stores a dashboard document: a required title, an optional owner, a protection flag, a signal
 * expression and its charts. Version can be set from outside only through the IVersionedDocument
 * interface. When the JSON lacks Version, Newtonsoft populates it with 1. The title constructor
 * starts Charts as an empty list, while the persistence constructor leaves Charts for
 * deserialization to fill.
 */
using System.ComponentModel;
using Seq.Metastore.Documents;
using Seq.Data.Signals.Expressions;
using Newtonsoft.Json;

namespace Seq.Data.Dashboarding
{
    [MetastoreDocument(RelaxedVersioning = true)]
    public class Dashboard : Document, ISharableDocument, IVersionedDocument, IProtectableDocument, ITitledDocument
    {
        [Obsolete("Persistence constructor")]
        public Dashboard()
        {
        }

        public Dashboard(string title)
        {
            Title = title;
            Charts = new List<Chart>();
        }

        public string? OwnerId { get; set; }
        public bool IsProtected { get; set; }

        string? _title;

        public string Title
        {
            get => _title!;
            set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title is required.") : value;
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(1)]
        [JsonConverter(typeof(DocumentVersionConverter))]
        public int Version { get; private set; }

        int IVersionedDocument.Version
        {
            get => Version;
            set => Version = value;
        }

        public SignalExpression? SignalExpression { get; set; }

        public List<Chart> Charts { get; set; }
    }
}
