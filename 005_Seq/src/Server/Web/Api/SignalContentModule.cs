/*
 * Serves as the base for resource modules that work with signal documents. LoadAndCheck loads a
 * signal by id and refuses restricted signals to non-administrators. ReadPostedSignal builds a new
 * signal document from the request body and keeps the id the client supplied.
 */
namespace Seq.Server.Web.Api
{
    using Nancy;

    abstract class SignalContentModule : ResourceModule
    {
        protected SignalContentModule(string collection) : base(collection)
        {
        }

        protected Data.Documents.Signals.Signal LoadAndCheck(string signalId)
        {
            // RequireId turns the raw id string into the Signal document id passed to Load.
            var signal = DocumentSession
                .Load<Data.Documents.Signals.Signal>(RequireId<Data.Documents.Signals.Signal>(signalId));

            // A non-administrator asking for a restricted signal gets an exception carrying status
            // Unauthorized (401) instead of the document.
            if (signal.IsRestricted && !CurrentPrincipal.IsAdministrator)
            {
                throw new BadRequestException("The signal is restricted to administrators", HttpStatusCode.Unauthorized);
            }

            return signal;
        }

        protected Data.Documents.Signals.Signal ReadPostedSignal()
        {
            var signalEntity = ReadBody<Seq.Api.Model.Signals.SignalEntity>();

            // The resource will not map the ID because signals support setting it directly.
            var signal = SignalsModule.MapToNewDocument(signalEntity);
            // Normalize is applied to the client's id before it is stored on the new document.
            signal.Id = Normalize(signalEntity.Id);
            return signal;
        }
    }
}
