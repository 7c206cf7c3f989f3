/*
 * Checks URI-template expansion in Link: filling expressions from an object's properties, and
 * dropping expressions with no value.
 */
using Seq.Api.Model;
using Seq.Web;
using Xunit;

namespace Seq.Tests.Api;

public class LinkTests
{
    [Fact]
    public void MakeLiteralFillsTemplateFromParameterProperties()
    {
        var link = new Link("api/signals/{id}{?render,count}").MakeLiteral(new { Id = "signal 1/2", count = 5 });

        // Id fills {id} despite the case difference, space and slash are percent-encoded, and
        // render, having no value, is left out.
        Assert.Equal("api/signals/signal%201%2F2?count=5", link.GetUri());
    }

    [Fact]
    public void GetUriLeavesOutExpressionsWithoutValues()
    {
        var link = new Link("api/data/tabulate{/signalId}{?signal,filter}");

        Assert.Equal("api/data/tabulate", link.GetUri());
    }
}
