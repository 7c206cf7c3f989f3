/*
 * An Entity for a workspace: title, description, owner and protection flag. Content starts as an
 * empty part, while DefaultSignalExpression starts as null.
 */
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Workspaces {
    public class WorkspaceEntity : Entity {
        public string Title { get; set; }

        public string Description { get; set; }

        public string OwnerId { get; set; }

        public bool IsProtected { get; set; }

        public WorkspaceContentPart Content { get; set; } = new WorkspaceContentPart();

        public SignalExpressionPart DefaultSignalExpression { get; set; }
    }
}
