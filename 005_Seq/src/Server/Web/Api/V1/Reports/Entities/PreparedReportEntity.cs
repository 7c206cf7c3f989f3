/*
 * Declares an empty, obsolete entity type adding nothing to Entity.
 */
using System;
using Seq.Api.Model;

namespace Seq.Server.Web.Api.V1.Reports.Entities
{
    [Obsolete("Use Signals")]
    public class PreparedReportEntity : Entity
    {
        
    }
}
