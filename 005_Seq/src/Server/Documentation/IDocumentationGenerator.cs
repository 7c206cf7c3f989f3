/*
 * Writes generated documentation to the given output path.
 */
namespace Seq.Server.Documentation
{
    interface IDocumentationGenerator
    {
        void Generate(string outputPath);
    }
}
