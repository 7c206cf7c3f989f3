/*
 * Converts between API model types and stored data types: descriptive filters and input settings
 * in both directions, permissions in both directions, and input metrics and rate histograms into
 * API parts. Permissions map by enum member name, so both enums must keep matching names. Mapping
 * into API documents turns blank strings into null and drops filters with no text. Mapping into
 * stored parts copies values as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Serilog.Events;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Api.Model.Inputs;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Security;
using Seq.Api.Model.Shared;
using Seq.Data.Inputs;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Engine.Diagnostics.Counters;
using Seq.Server.Features.Inputs;
using Permission = Seq.Data.Security.Permission;

namespace Seq.Server.Web.Api.Shared;

static class MappingExtensions
{
    public static DescriptiveFilterPart ToEntity(this DescriptiveFilter filter)
    {
        return new DescriptiveFilterPart
        {
            Description = filter.Description,
            DescriptionIsExcluded = filter.DescriptionIsExcluded,
            Filter = filter.Filter,
            FilterNonStrict = filter.FilterNonStrict
        };
    }

    public static DescriptiveFilter ToDocument(this DescriptiveFilterPart part)
    {
        // Blank or whitespace-only Description and FilterNonStrict become null, while Filter
        // passes through unchanged. So a part with Description "  " maps to a document with
        // Description null.
        return new DescriptiveFilter(part.Filter)
        {
            Description = string.IsNullOrWhiteSpace(part.Description) ? null : part.Description,
            DescriptionIsExcluded = part.DescriptionIsExcluded,
            FilterNonStrict = string.IsNullOrWhiteSpace(part.FilterNonStrict) ? null : part.FilterNonStrict
        };
    }

    public static HashSet<Seq.Api.Model.Security.Permission> ToApiPermissions(this IEnumerable<Permission> permissions)
    {
        // Each value is converted by its name through Enum.Parse, which throws ArgumentException
        // if the API enum has no member with that name. ToHashSet then removes duplicates.
        return permissions.Select(p => Enum.Parse<Seq.Api.Model.Security.Permission>(p.ToString())).ToHashSet();
    }

    public static Permission ToDataPermission(this Seq.Api.Model.Security.Permission permission)
    {
        // Setup is rejected with a 400 before parsing, so it is not turned into a stored
        // permission even if the data enum still has a member with that name.
        if (permission == Seq.Api.Model.Security.Permission.Setup)
            throw new BadRequestException("The `Setup` permission is obsolete. Consider `Project`, `Organization`, or `System` instead.",
                HttpStatusCode.BadRequest);

        // The conversion is by name, like ToApiPermissions, and throws ArgumentException for a
        // name the data enum lacks.
        return Enum.Parse<Permission>(permission.ToString());
    }

    public static InputSettingsPart ToEntity(this InputSettings document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        var entity = new InputSettingsPart();

        // A null minimum level is not assigned, so the new part keeps its own default for that
        // property.
        if (document.MinimumLevel != null)
            entity.MinimumLevel = (Seq.Api.Model.LogEvents.LogEventLevel?)document.MinimumLevel;

        entity.UseServerTimestamps = document.UseServerTimestamps;

        // Each applied property is copied into a new name/value part, so the stored list does not
        // share items with the API document.
        entity.AppliedProperties = document.AppliedProperties.Select(p => new EventPropertyPart(p.Name, p.Value))
            .ToList();

        if (document.Filter != null)
            entity.Filter = document.Filter.ToEntity();

        return entity;
    }

    public static InputSettings ToDocument(this InputSettingsPart part)
    {
        if (part == null) throw new ArgumentNullException(nameof(part));
        var document = new InputSettings();

        if (part.MinimumLevel == null)
            document.MinimumLevel = null;
        else
            document.MinimumLevel = (Serilog.Events.LogEventLevel?)part.MinimumLevel;

        document.AppliedProperties = part.AppliedProperties.Select(p => new EventProperty(p.Name) { Value = p.Value })
            .ToList();

        document.UseServerTimestamps = part.UseServerTimestamps;

        // The filter is kept only when its Filter text is non-blank. A null part filter, or one
        // whose text is whitespace even though it has a description, gives Filter = null.
        if (!string.IsNullOrWhiteSpace(part.Filter?.Filter))
            document.Filter = part.Filter.ToDocument();
        else
            document.Filter = null;

        return document;
    }

    public static InputMetricsPart ToApiType(this InputMetrics metrics)
    {
        if (metrics == null) throw new ArgumentNullException(nameof(metrics));
        return new InputMetricsPart
        {
            ArrivedEventsPerMinute = (int)metrics.ArrivedEvents.RatePerMinute,
            IngestedEventsPerMinute = (int)metrics.IngestedEvents.RatePerMinute,
            IngestedBytesPerMinute = metrics.IngestedBytes.RatePerMinute,
            InvalidPayloadsPerMinute = metrics.InvalidPayloads.RatePerMinute,
        };
    }

    public static MeasurementTimeseriesPart ToApiType(this RateHistogram document)
    {
        return new MeasurementTimeseriesPart
        {
            MeasuredFrom = document.MeasuredFrom,
            MeasurementIntervalMilliseconds = (ulong)document.MeasurementInterval.TotalMilliseconds,
            Measurements = document.Measurements
        };
    }
}
