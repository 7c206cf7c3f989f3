/*
 * A stored workspace groups a title, a description and lists of signal, query and dashboard ids,
 * plus an optional owner, a default signal expression, a protection flag and a version. A
 * workspace with an owner is personal; without one it is shared. CreatePersonalWorkspace builds a
 * new user's workspace from the configured new-user defaults, so the owner must already be stored
 * with an id.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Signals.Expressions;
using Seq.Server.Data.Users;

namespace Seq.Server.Data.Workspaces
{
    internal class Workspace : Document, ISharableDocument, IVersionedDocument, IProtectableDocument
    {
        public const string PersonalWorkspaceName = "Personal";
        public const string PersonalWorkspaceDescription = "This is a personal workspace, created automatically for you.";
        
        /// <summary>
        /// Backing field, so the Title setter can reject blank values.
        /// </summary>
        string _title;

        /// <summary>
        /// Leaves the id lists null; it exists for deserialization, which fills the properties
        /// afterwards.
        /// </summary>
        [Obsolete("Persistence constructor")]
        public Workspace()
        {
        }

        /// <summary>
        /// Starts all three id lists empty, so a workspace built in code can be added to right
        /// away.
        /// </summary>
        public Workspace(string title)
        {
            Title = title;
            SignalIds = new List<string>();
            QueryIds = new List<string>();
            DashboardIds = new List<string>();
        }

        public string Description { get; set; }

        public string Title
        {
            get => _title;
            set
            {
                // Null, empty and whitespace-only titles all throw, both here and through the
                // constructor.
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title is required.");
                _title = value;
            }
        }

        public string OwnerId { get; set; }
        public List<string> SignalIds { get; set; }
        public List<string> QueryIds { get; set; }
        public List<string> DashboardIds { get; set; }
        
        public SignalExpression DefaultSignalExpression { get; set; }
        
        public bool IsProtected { get; set; }
        
        /// <summary>
        /// New workspaces start at version 1 unless a stored value overwrites it.
        /// </summary>
        public int Version { get; set; } = 1;

        public static Workspace CreatePersonalWorkspace(User owner, IReadOnlyConfiguration settings)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            
            // OwnerId is copied from owner.Id, so an unsaved user would produce a workspace that
            // is treated as shared.
            if (owner.Id == null)
                throw new ArgumentException(
                    "A personal workspace cannot be configured until its owner has been created.");

            return new Workspace(PersonalWorkspaceName)
            {
                OwnerId = owner.Id,
                Description = PersonalWorkspaceDescription,
                SignalIds = Configuration.ToTokenList(settings.NewUserShowSignalIds),
                QueryIds = Configuration.ToTokenList(settings.NewUserShowQueryIds),
                DashboardIds = Configuration.ToTokenList(settings.NewUserShowDashboardIds)
            };
        }
    }
}
