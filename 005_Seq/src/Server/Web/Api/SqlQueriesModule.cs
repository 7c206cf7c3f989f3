/*
 * Serves the SQL query resource through a generic entity module and adds per-user watch lists:
 * POST and DELETE on a query's users path add or remove that query id in the current user's
 * UserSignalList document. Each handler loads that list by the principal's id, makes an empty one
 * in memory when none is stored, and writes it back through DocumentSession. ToEntity reads the
 * same list to set Show, and OnCreated adds each new query to its creator's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.SqlQueries;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.SqlQueries;

namespace Seq.Server.Web.Api
{
    class SqlQueriesModule : EntityResourceModule<SqlQueryEntity, SqlQuery>
    {
        public SqlQueriesModule()
            : base()
        {
            Post["/{sqlQueryId}/users"] = _ => AddCurrentUserAsWatcher(_.sqlQueryId);
            Delete["/{sqlQueryId}/users"] = _ => RemoveCurrentUserAsWatcher(_.sqlQueryId);
        }

        Response AddCurrentUserAsWatcher(string sqlQueryId)
        {
            // Blank ids and ids with no stored SqlQuery both get a 404 before the user's list is
            // touched.
            if (!IsValidSqlQueryId(sqlQueryId)) return NotFound();

            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            // Added with a false flag, where OnCreated uses true for the creator.
            userSignals.Add(sqlQueryId, false);
            DocumentSession.Update(userSignals);
            return HttpStatusCode.OK;
        }

        Response RemoveCurrentUserAsWatcher(string signalId)
        {
            if (!IsValidSqlQueryId(signalId)) return NotFound();

            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            userSignals.Remove(signalId);
            DocumentSession.Update(userSignals);
            return HttpStatusCode.OK;
        }

        UserSignalList LoadUserSignalList(string userId)
        {
            var id = UserSignalList.MakeIdFor(userId);
            UserSignalList list;
            // A missing list is not an error: a new one for this user is returned, and it is
            // stored only when a caller updates it.
            if (!DocumentSession.TryLoad(id, out list))
                list = new UserSignalList(userId);
            return list;
        }

        bool IsValidSqlQueryId(string sqlQueryId)
        {
            if (string.IsNullOrWhiteSpace(sqlQueryId)) return false;

            SqlQuery signal;
            return DocumentSession.TryLoad(sqlQueryId, out signal);
        }

        protected override SqlQuery ToNewDocument(SqlQueryEntity entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            var document = new SqlQuery(entity.Title, entity.Sql ?? "");
            // Title validation and field copying live in ToExistingDocument so create and update
            // share them, and because it overwrites Description the default must come after.
            ToExistingDocument(entity, document);

            if (string.IsNullOrWhiteSpace(document.Description))
                document.Description = $"Created by {CurrentPrincipal}";
            
            return document;
        }

        protected override void ToExistingDocument(SqlQueryEntity entity, SqlQuery document)
        {
            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A title must be supplied for the SQL query");

            document.Title = entity.Title;
            document.Description = entity.Description;
            document.Sql = entity.Sql ?? "";
        }

        protected override SqlQueryEntity ToEntity(SqlQuery document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            var entity = base.ToEntity(document);

            entity.Title = document.Title;
            entity.Description = document.Description;
            entity.Sql = document.Sql;

            // The list is loaded once for every query converted.
            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            entity.Show = userSignals.Contains(document.Id);

            entity.Links.Add("Users", Qualify("/" + entity.Id + "/users"));

            return entity;
        }

        protected override void OnCreated(SqlQuery document)
        {
            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            userSignals.Add(document.Id, true);
            DocumentSession.Update(userSignals);
            base.OnCreated(document);
        }
        
        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
