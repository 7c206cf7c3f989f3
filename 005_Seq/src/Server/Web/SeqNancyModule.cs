/*
 * Provides a base for web modules that reads JSON request bodies, writes JSON responses, finds the
 * caller as a user or API key held in the request context, and checks common inputs. A before-hook
 * added in the constructor calls the virtual IsAuthorized for each request whose principal can be
 * found, so derived modules change access by overriding it. JSON output uses one serializer setup
 * that writes enums as names. The error helpers wrap a message in a JSON body and set the status
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Flare.Events;
using Flare.Events.MemoryEncoding;
using Flare.Queries;
using Nancy;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Inputs;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Security;
using Seq.Server.Util;
using Draritro;
using Seq.Server.Features.Settings;

namespace Seq.Server.Web
{
    abstract class SeqNancyModule : NancyModule
    {
        /// <summary>
        /// UTF-8 without a byte order mark, so JSON bodies don't start with BOM bytes.
        /// </summary>
        static readonly UTF8Encoding UTF8NoBomEncoding = new UTF8Encoding(false);

        protected SeqNancyModule(string modulePath) : base(modulePath)
        {
            // Nancy runs this before the route: returning null lets the request go on, and
            // returning a response ends it here. A request with no principal passes through
            // untouched, while one with a principal gets 403 unless IsAuthorized returns true.
            Before.AddItemToEndOfPipeline(c =>
            {
                ISeqPrincipal principal;
                if (!TryGetCurrentPrincipal(out principal))
                    return null;

                return (IsAuthorized() ? null : Forbidden());
            });
        }

        public const string UserItemKey = "Seq-User";
        public const string ApiKeyItemKey = "Seq-ApiKey";

        /// <summary>
        /// Set from outside after construction; DocumentSession and SystemSettings read Value, so
        /// they can only be used once these properties are assigned.
        /// </summary>
        public Lazy<IDocumentSession> LazyDocumentSession { get; set; }
        protected IDocumentSession DocumentSession { get { return LazyDocumentSession.Value; } }

        public Lazy<SystemSettings> LazySystemSettings { get; set; }
        protected SystemSettings SystemSettings { get { return LazySystemSettings.Value; } }

        /// <summary>
        /// One serializer per module instance, shared by ReadBody and the instance Json; JsonStatic
        /// builds a fresh one on each call instead.
        /// </summary>
        readonly JsonSerializer _serializer = CreateSerializer();

        /// <summary>
        /// An empty body or a literal JSON null deserializes to null and becomes a
        /// BadRequestException, while malformed JSON fails with the serializer's own exception.
        /// </summary>
        protected T ReadBody<T>() where T : class
        {
            var bodyStream = Request.Body;
            T body = _serializer.Deserialize<T>(new JsonTextReader(new StreamReader(bodyStream)));

            if (body == null)
                throw new BadRequestException("The content of the request should contain a JSON object.");

            return body;
        }

        /// <summary>
        /// Enums are written and read as names, and decimals go through
        /// PreciseDecimalWriteConverter.
        /// </summary>
        public static JsonSerializer CreateSerializer()
        {
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                Converters =
                {
                    new Newtonsoft.Json.Converters.StringEnumConverter(),
                    new PreciseDecimalWriteConverter()
                }
            });
        }

        protected static Response JsonStatic(object payload, bool pretty = false)
        {
            return Json(CreateSerializer(), payload, pretty);
        }

        protected Response Json(object payload, bool pretty = false)
        {
            return Json(_serializer, payload, pretty);
        }

        public static Response Json(JsonSerializer serializer, object payload, bool pretty = false)
        {
            return new Response
            {
                ContentType = "application/json; charset=utf-8",
                Contents = s =>
                {
                    // JSON.NET doesn't automatically flush this stream
                    using (var wtr = new JsonTextWriter(new StreamWriter(s, UTF8NoBomEncoding, 1024, true)))
                    {
                        // Output is compact unless pretty is requested, in which case it is
                        // indented by two spaces.
                        if (pretty)
                        {
                            wtr.Formatting = Formatting.Indented;
                            wtr.Indentation = 2;
                        }
                        serializer.Serialize(wtr, payload);
                    }
                    s.Flush();
                }
            };
        }

        protected Response Error(HttpStatusCode statusCode, string message)
        {
            var resp = Json(new { Message = message });
            resp.StatusCode = statusCode;
            return resp;
        }

        protected Response BadRequest(string message)
        {
            return Error(HttpStatusCode.BadRequest, message);
        }

        /// <summary>
        /// Echoes the request path, e.g. /api/foo gives "The resource `/api/foo` was not found on
        /// this server."
        /// </summary>
        protected Response NotFound()
        {
            var resource = Request.Url.Path;
            return Error(HttpStatusCode.NotFound, "The resource `" + resource + "` was not found on this server.");
        }

        protected Response Forbidden(string error = null)
        {
            return Error(HttpStatusCode.Forbidden, error ?? "This resource is not available to the authenticated user.");
        }

        /// <summary>
        /// A user stored under UserItemKey wins; with authentication off, the user document with id
        /// user-admin is loaded instead, so the request acts as that user.
        /// </summary>
        protected bool TryGetCurrentUser(out User user)
        {
            object item;
            if (Context.Items.TryGetValue(UserItemKey, out item))
            {
                user = (User)item;
                return true;
            }

            // Here we assume that if authentication is disabled the request is authorized, with full admin rights.
            if (!LazySystemSettings.Value.Current.IsAuthenticationEnabled)
            {
                user = DocumentSession.Load<User>("user-admin");
                return true;
            }

            user = null;
            return false;
        }

        protected bool TryGetCurrentApiKey(out ApiKey apiKey)
        {
            object item;
            if (Context.Items.TryGetValue(ApiKeyItemKey, out item))
            {
                apiKey = (ApiKey)item;
                return true;
            }

            apiKey = null;
            return false;
        }

        /// <summary>
        /// Throws SecurityException rather than returning null, so IsAuthorized and RestrictIdQuery
        /// need a principal to exist; the before-hook checks for one before calling IsAuthorized.
        /// </summary>
        protected ISeqPrincipal CurrentPrincipal
        {
            get
            {
                ISeqPrincipal principal;
                if (!TryGetCurrentPrincipal(out principal))
                    throw new SecurityException("There is no current principal");

                return principal;
            }
        }

        protected void SetCurrentUser(User user)
        {
            Context.Items[UserItemKey] = user;
        }

        /// <summary>
        /// Users take priority over API keys. A key counts only when CanActAsPrincipal is true;
        /// otherwise this returns false even though a key is present.
        /// </summary>
        protected bool TryGetCurrentPrincipal(out ISeqPrincipal principal)
        {
            User user;
            if (TryGetCurrentUser(out user))
            { 
                principal = user;
                return true;
            }

            ApiKey apiKey;
            if (TryGetCurrentApiKey(out apiKey) && apiKey.CanActAsPrincipal)
            {
                principal = apiKey;
                return true;
            }

            principal = null;
            return false;
        }

        /// <summary>
        /// By default only administrators pass. An override decides access for every route in the
        /// module, since the before-hook calls this for each request.
        /// </summary>
        protected virtual bool IsAuthorized()
        {
            return CurrentPrincipal.IsAdministrator;
        }

        /// <summary>
        /// Parsing ignores case, so "error" and "Error" both match.
        /// </summary>
        protected static T RequireEnum<T>(string value)
            where T : struct
        {
            T enumValue;
            if (!Enum.TryParse(value, true, out enumValue))
                throw new BadRequestException("A valid " + typeof(T).Name + " is required.");
            return enumValue;
        }

        /// <summary>
        /// A missing parameter reads as false. "true" in any case, or the parameter's own name as
        /// the value (e.g. ?pretty=pretty), reads as true; anything else, such as "1", reads as
        /// false.
        /// </summary>
        protected bool DefaultedBoolQuery(string queryParameterName)
        {
            dynamic raw = Request.Query[queryParameterName];
            if (!raw.HasValue)
                return false;

            var value = (string)raw;
            return "true".Equals(value, StringComparison.OrdinalIgnoreCase) || value == queryParameterName;
        }

        /// <summary>
        /// A missing value gives null. A value without an offset is taken as UTC, and one with an
        /// offset is converted to UTC; an unparsable value throws FormatException.
        /// </summary>
        protected static DateTime? OptionalDateTimeQuery(dynamic queryValue)
        {
            return queryValue.HasValue ? DateTime.Parse(queryValue, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : null;
        }

        /// <summary>
        /// Accept types are checked in a fixed order, so v1 wins over v3 and v3 over v4 when
        /// several are listed; a request naming none of them gets version 5.
        /// </summary>
        protected int AcceptedApiVersion
        {
            get
            {
                if (Request.Headers.Accept.Any(a => a.Item1.StartsWith("application/vnd.ixdetec.seq.v1")))
                    return 1;

                if (Request.Headers.Accept.Any(a => a.Item1.StartsWith("application/vnd.ixdetec.seq.v3")))
                    return 3;

                if (Request.Headers.Accept.Any(a => a.Item1.StartsWith("application/vnd.ixdetec.seq.v4")))
                    return 4;

                return 5;
            }
        }

        /// <summary>
        /// Compiles the principal's view filter; a missing or blank filter gives null.
        /// </summary>
        protected IStructuredEventFilter RestrictIdQuery()
        {
            var viewFilter = CurrentPrincipal.ViewFilter?.Filter;
            if (!string.IsNullOrWhiteSpace(viewFilter))
                return DataStore.CreateFilter(viewFilter);

            return null;
        }

        protected Uri GetApplicationBaseUrl()
        {
            var originalRequestUrl = Request.Url;
            var builder = new UriBuilder(originalRequestUrl.Scheme, originalRequestUrl.HostName, originalRequestUrl.GetEffectivePort(), originalRequestUrl.BasePath + "/");
            return builder.Uri;
        }

        /// <summary>
        /// Needs context.Response already set, so it belongs after the route has run. Only GET
        /// responses change: Expires is set a day in the past in RFC 1123 form, and ETag and
        /// Last-Modified are removed so clients hold nothing to revalidate.
        /// </summary>
        protected void SetNoCache(NancyContext context)
        {
            if (context.Request.Method != "GET") 
                return;

            context.Response.Headers["Expires"] = DateTime.UtcNow.AddDays(-1).ToString("R");
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Pragma"] = "no-cache";

            context.Response.Headers.Remove("ETag");
            context.Response.Headers.Remove("Last-Modified");
        }


        /// <summary>
        /// Blank or null input gives null; otherwise the value is trimmed.
        /// </summary>
        protected static string Normalize(string valueOrWhitespace)
        {
            return string.IsNullOrWhiteSpace(valueOrWhitespace) ? null : valueOrWhitespace.Trim();
        }

        /// <summary>
        /// Null becomes an empty list; entries are trimmed and blank ones dropped, e.g. [" a ", "",
        /// null] gives ["a"].
        /// </summary>
        protected static List<string> Normalize(List<string> valueOrNull)
        {
            return (valueOrNull ?? new List<string>()).Select(Normalize).Where(e => e != null).ToList();
        }

        protected static string RequireId(string type, string value)
        {
            // Builds the prefix from the type text, e.g. "Api Key" gives "apikey-".
            return RequireId(type, type.Replace(" ", "").ToLowerInvariant() + "-", value);
        }

        protected static string RequireId<TDocument>(string value)
        {
            // Uses the document store's key prefix for TDocument, and the type name split into
            // words for the error message.
            return RequireId(Language.WordsFromCamelCase(typeof(TDocument).Name), DraritroDB.GetKeyPrefix<TDocument>(), value);
        }

        static string RequireId(string type, string tag, string value)
        {
            // Trims, then requires the prefix: " apikey-12 " with tag "apikey-" returns
            // "apikey-12", while null, blank or "user-1" throw BadRequestException.
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed) || !trimmed.StartsWith(tag))
                throw new BadRequestException("A valid " + type + " id is required.");

            return trimmed;
        }
    }
}
