/*
 * Generates documentation and writes it to the given output path.
 */
namespace Seq.Documentation;

interface IDocumentationGenerator
{
    void Generate(string outputPath);
}
