/*
 * Stored workspace: a titled collection of signal, query, dashboard and view ids, with an optional
 * owner and an optional default signal expression. With no owner it is shared; with one it is
 * personal. CreatePersonalWorkspace builds a user's workspace from the configured new-user lists.
 * The deletion policies and migrations edit these id lists in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Seq.Data.Settings;
using Seq.Data.Signals.Expressions;
using Seq.Data.Users;
using Seq.Metastore.Documents;

namespace Seq.Data.Workspaces;

[MetastoreDocument(RelaxedVersioning = true)]
internal class Workspace : Document, ISharableDocument, IVersionedDocument, IProtectableDocument
{
    public const string PersonalWorkspaceName = "Personal";
    public const string PersonalWorkspaceDescription = "This is a personal workspace, created automatically for you.";
    
    string? _title;

    [Obsolete("Persistence constructor")]
    public Workspace()
    {
    }

    public Workspace(string title)
    {
        Title = title;
        SignalIds = new List<string>();
        QueryIds = new List<string>();
        DashboardIds = new List<string>();
        ViewIds = new List<string>();
    }

    /// <summary>
    /// Title rejects null, empty or whitespace values; the persistence constructor leaves it unset,
    /// so the getter returns null until deserialization assigns it.
    /// </summary>
    public string Title
    {
        get => _title!;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A title is required.");
            _title = value;
        }
    }

    public string? Description { get; set; }
    
    public string? OwnerId { get; set; }
    
    public SignalExpression? DefaultSignalExpression { get; set; }

    /// <summary>
    /// These initializers also give empty lists to objects built with the persistence constructor.
    /// </summary>
    public List<string> SignalIds { get; set; } = [];

    public List<string> QueryIds { get; set; } = [];

    public List<string> DashboardIds { get; set; } = [];

    public List<string> ViewIds { get; set; } = [];

    /// <summary>
    /// When the JSON has no Version, deserialization fills in 1; only the explicit interface
    /// implementation below changes it outside this class.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    [DefaultValue(1)]
    [JsonConverter(typeof(DocumentVersionConverter))]
    public int Version { get; private set; }

    int IVersionedDocument.Version
    {
        get => Version;
        set => Version = value;
    }
    
    public bool IsProtected { get; set; }

    public static Workspace CreatePersonalWorkspace(User owner, IReadOnlyConfiguration settings)
    {
        if (owner is null) throw new ArgumentNullException(nameof(owner));
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        // The owner must already have an id because it becomes OwnerId; without one, the workspace
        // would be treated as shared rather than personal.
        if (owner.Id == null)
            throw new ArgumentException("A personal workspace cannot be configured until its owner has been created.");

        return new Workspace(PersonalWorkspaceName)
        {
            OwnerId = owner.Id,
            Description = PersonalWorkspaceDescription,
            SignalIds = Configuration.ToTokenList(settings.NewUserShowSignalIds),
            QueryIds = Configuration.ToTokenList(settings.NewUserShowQueryIds),
            DashboardIds = Configuration.ToTokenList(settings.NewUserShowDashboardIds),
            ViewIds = Configuration.ToTokenList(settings.NewUserShowViewIds)
        };
    }
}
