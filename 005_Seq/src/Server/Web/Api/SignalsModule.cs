/*
 * Serves signals over the HTTP API. It maps between stored Signal documents and SignalEntity
 * resources, and only administrators may see, create or change restricted signals. The overrides
 * here hook into the EntityResourceModule base for mapping, listing and post-create or post-update
 * work. Each user's watch state lives in a UserSignalList document, loaded per principal and
 * updated by the watchers routes and on creation. Static helpers convert signal expression trees
 * between API parts and documents recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Signals;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Signals.Expressions;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Monitoring;
using Seq.Server.Web.Api.Shared;
using Serilog;

namespace Seq.Server.Web.Api
{
    class SignalsModule : EntityResourceModule<SignalEntity, Signal>
    {
        /// <summary>
        /// Both dependencies are lazy, and their Value is read only in OnUpdated, so neither is
        /// resolved for reads or watcher changes.
        /// </summary>
        readonly Lazy<IAppRunner> _appRunner;
        readonly Lazy<AlertProcessor> _alertProcessor;
        
        public SignalsModule(Lazy<IAppRunner> appRunner, Lazy<AlertProcessor> alertProcessor)
        {
            _appRunner = appRunner;
            _alertProcessor = alertProcessor;
            // The POST and DELETE routes share one path and toggle whether the current principal
            // watches the signal.
            Post["/{signalId}/watchers"] = p =>
            {
                return AddCurrentUserAsWatcher(p.signalId);
            };
            Delete["/{signalId}/watchers"] = p =>
            {
                return RemoveCurrentUserAsWatcher(p.signalId);
            };
        }

        Response AddCurrentUserAsWatcher(string signalId)
        {
            // A blank or unknown id gives 404. A restricted signal requested by a
            // non-administrator throws from IsValidSignalId before any list change.
            if (!IsValidSignalId(signalId)) return NotFound();

            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            // Passes false here, where OnCreated passes true for the same list.
            userSignals.Add(signalId, false);
            // The list may have been freshly constructed by LoadUserSignalList, so this Update is
            // what first stores it.
            DocumentSession.Update(userSignals);
            return HttpStatusCode.OK;
        }

        Response RemoveCurrentUserAsWatcher(string signalId)
        {
            if (!IsValidSignalId(signalId)) return NotFound();

            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            userSignals.Remove(signalId);
            DocumentSession.Update(userSignals);
            return HttpStatusCode.OK;
        }

        protected override Signal ToNewDocument(SignalEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            // The check runs before mapping, so a non-administrator's request never yields a
            // restricted document.
            if (!CurrentPrincipal.IsAdministrator && entity.IsRestricted)
                throw new BadRequestException("Only administrators can create restricted signals", HttpStatusCode.Unauthorized);

            var document = MapToNewDocument(entity);

            // When no description is given, it defaults to one built from the principal's string
            // form.
            if (string.IsNullOrWhiteSpace(document.Description))
                document.Description = "Created by " + CurrentPrincipal;

            return document;
        }

        protected override void ToExistingDocument(SignalEntity entity, Signal document)
        {
            // Non-administrators may neither set the restricted flag nor edit a signal that is
            // already restricted. Administrators skip both checks.
            if (!CurrentPrincipal.IsAdministrator)
            {
                if (entity.IsRestricted)
                    throw new BadRequestException("Only administrators can create restricted signals", HttpStatusCode.Unauthorized);

                if (document.IsRestricted)
                    throw new BadRequestException("The signal is restricted to administrators only", HttpStatusCode.Unauthorized);
            }

            MapToExistingDocument(entity, document);
        }

        static void MapToExistingDocument(SignalEntity entity, Signal document)
        {
            // All validation happens before any assignment, so a rejected request leaves the
            // document unchanged.
            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A title must be supplied for the signal", HttpStatusCode.BadRequest);
            if (entity.Grouping == SignalGrouping.Explicit && string.IsNullOrWhiteSpace(entity.ExplicitGroupName))
                throw new BadRequestException("A non-empty group name must be supplied in order to use explicit signal grouping.", HttpStatusCode.BadRequest);

            document.Title = SeqNancyModule.Normalize(entity.Title);
            document.Description = SeqNancyModule.Normalize(entity.Description);
            // Null filters become an empty list instead of failing.
            document.Filters = (entity.Filters ?? new List<SignalFilterPart>()).Select(f => f.ToDocument()).ToList();
            document.IsRestricted = entity.IsRestricted;
            document.Grouping = entity.Grouping;
            // The group name is stored even when grouping is not Explicit.
            document.ExplicitGroupName = SeqNancyModule.Normalize(entity.ExplicitGroupName);
            // Null tagged properties replace any existing list with an empty one, not keeping the
            // old values.
            if (entity.TaggedProperties != null)
            {
                document.TaggedProperties = entity.TaggedProperties.Select(p => new TaggedProperty(p.PropertyName))
                    .ToList();
            }
            else
            {
                document.TaggedProperties = new List<TaggedProperty>();
            }
        }

        protected override IEnumerable<Signal> Items()
        {
            // Restricted signals are hidden from non-administrators' listings instead of raising
            // an error.
            return base.Items().Where(s => !s.IsRestricted || CurrentPrincipal.IsAdministrator);
        }

        protected override SignalEntity ToEntity(Signal document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            // This path throws UnauthorizedAccessException, unlike the BadRequestException with
            // Unauthorized status used elsewhere in this module.
            if (document.IsRestricted && !CurrentPrincipal.IsAdministrator)
                throw new UnauthorizedAccessException("The signal is restricted to administrators");

            var entity = base.ToEntity(document);

            entity.IsRestricted = document.IsRestricted;
            entity.Title = document.Title;
            entity.Description = document.Description;
            entity.Grouping = document.Grouping;
            entity.ExplicitGroupName = document.ExplicitGroupName;
            entity.Filters = document.Filters.Select(f => f.ToEntity()).ToList();
            entity.TaggedProperties = document.TaggedProperties.Select(p => new TaggedPropertyPart { PropertyName = p.PropertyName }).ToList();

            // The current user's list is loaded once for every entity mapped, so a listing of n
            // signals loads it n times.
            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            entity.IsWatched = userSignals.Contains(document.Id);
            // Adds a Watchers link pointing at this signal's watchers route, so clients can reach
            // it from the entity.
            entity.Links.Add("Watchers", Qualify($"/{entity.Id}/watchers", true));

            return entity;
        }

        /// <summary>
        /// Returning true lets every principal through the base check. Restriction is enforced per
        /// operation by the overrides above.
        /// </summary>
        protected override bool IsAuthorized()
        {
            return true;
        }

        public static Signal MapToNewDocument(SignalEntity entity)
        {
            // The title goes to the constructor before MapToExistingDocument validates it, so a
            // blank title still throws from that call.
            Signal document = new Signal(entity.Title);
            MapToExistingDocument(entity, document);
            return document;
        }

        protected override void OnCreated(Signal document)
        {
            var userSignals = LoadUserSignalList(CurrentPrincipal.Id);
            // The creator automatically becomes a watcher of the new signal.
            userSignals.Add(document.Id, true);
            DocumentSession.Update(userSignals);

            base.OnCreated(document);
        }

        UserSignalList LoadUserSignalList(string userId)
        {
            var listId = UserSignalList.MakeIdFor(userId);
            UserSignalList userSignals;
            // A missing list is created in memory only. It is persisted only when the caller
            // updates it.
            if (!DocumentSession.TryLoad(listId, out userSignals))
                userSignals = new UserSignalList(userId);
            return userSignals;
        }

        bool IsValidSignalId(string signalId)
        {
            if (string.IsNullOrWhiteSpace(signalId)) return false;
            Signal signal;
            if (DocumentSession.TryLoad(signalId, out signal))
            {
                // Throwing here means a restricted signal yields an Unauthorized error rather than
                // a 404 for non-administrators.
                if (signal.IsRestricted && !CurrentPrincipal.IsAdministrator)
                {
                    throw new BadRequestException("The signal is restricted to administrators", HttpStatusCode.Unauthorized);
                }
                return true;
            }
            return false;
        }

        protected override void OnUpdated(Signal instance)
        {
            // Active alerts are refreshed with the updated signal before dependent apps are
            // reloaded.
            _alertProcessor.Value.UpdateActiveAlerts(instance);

            // Every app instance is loaded and checked. A null input expression counts as no
            // reference because null == true is false.
            foreach (var appInstance in DocumentSession.LoadAll<AppInstance>())
            {
                if (appInstance.InputSignalExpression?.References(instance.Id) == true)
                {
                    Log.Debug("Signal {SignalId} is in use by app instance {AppInstanceId}, reloading", instance.Id, appInstance.Id);
                    // Only instances whose expression references this signal's id are reloaded.
                    _appRunner.Value.Reload(appInstance.Id, null);
                }
            }
        }

        public static SignalExpression MapToSignalExpressionOrNull(SignalExpressionPart signalExpressionPart)
        {
            // Only the top level may be null. The inner mapper throws on a null Left or Right, so
            // an incomplete binary node fails.
            if (signalExpressionPart == null)
                return null;

            return MapToSignalExpression(signalExpressionPart);
        }

        static SignalExpression MapToSignalExpression(SignalExpressionPart signalExpressionPart)
        {
            if (signalExpressionPart == null)
                throw new ArgumentNullException(nameof(signalExpressionPart));

            // For example, Union(Signal a, Intersect(Signal b, Signal c)) recurses into the right
            // Intersect node and maps both leaves to Concrete expressions.
            switch (signalExpressionPart.Kind)
            {
                case SignalExpressionKind.Signal:
                    return SignalExpression.Concrete(signalExpressionPart.SignalId);

                case SignalExpressionKind.Intersect:
                    return SignalExpression.Intersect(MapToSignalExpression(signalExpressionPart.Left),
                        MapToSignalExpression(signalExpressionPart.Right));

                case SignalExpressionKind.Union:
                    return SignalExpression.Union(MapToSignalExpression(signalExpressionPart.Left),
                        MapToSignalExpression(signalExpressionPart.Right));

                // An unset or unrecognised kind is reported to the client as a 400 response.
                default:
                    throw new BadRequestException("A signal expression kind must be specified",
                        HttpStatusCode.BadRequest);
            }
        }

        public static SignalExpressionPart MapToSignalExpressionPartOrNull(SignalExpression signalExpression)
        {
            if (signalExpression == null)
                return null;

            switch (signalExpression)
            {
                case ConcreteSignalExpression concreteSignalExpression:
                    return new SignalExpressionPart
                    {
                        Kind = SignalExpressionKind.Signal,
                        SignalId = concreteSignalExpression.SignalId
                    };

                // Any operator other than Intersect is mapped to Union.
                case BinarySignalExpression binarySignalExpression:
                    return new SignalExpressionPart
                    {
                        Kind = binarySignalExpression.Operator == BinarySignalExpressionOperator.Intersect ? SignalExpressionKind.Intersect : SignalExpressionKind.Union,
                        Left = MapToSignalExpressionPartOrNull(binarySignalExpression.Left),
                        Right = MapToSignalExpressionPartOrNull(binarySignalExpression.Right)
                    };

                default:
                    // Expression types other than concrete and binary cannot be represented as
                    // parts and throw.
                    throw new ArgumentException($"Unexpected signal expression type `{signalExpression.GetType()}`.", nameof(signalExpression));
            }
        }
    }
}
