/*
 * Produces a single Markdown page of the query language's scalar function reference, passing a
 * fixed name to the base class and leaving all content to QueryLanguageDocumentation.
 */
using Seq.Engine.Documentation;

namespace Seq.Documentation.QueryLanguage;

class QueryLanguageDocumentationGenerator : SingleFileDocumentationGenerator
{
    public QueryLanguageDocumentationGenerator(): base("Seq-Scalar-Functions")
    {
        
    }

    public override void Generate(MarkdownWriter doc)
    {
        QueryLanguageDocumentation.GenerateScalarFunctionReference(doc);
    }
}
