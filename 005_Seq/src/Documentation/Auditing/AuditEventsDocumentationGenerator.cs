/*
 * Generates Markdown documentation for audit events by finding every type in this assembly that is
 * marked with AuditEventCategoryAttribute, ordered by category name. Each category type must carry
 * a described field named Category, and every other public field is treated as one event. Each
 * event is documented with its own description and a paragraph chosen by its audit sequence. Any
 * missing description or sequence attribute throws InvalidOperationException, so generation stops
 * instead of writing incomplete entries.
 */
using System;
using Seq.Engine.Documentation;
using System.Linq;
using Seq.Features.Audit;
using System.Reflection;
using System.ComponentModel;

namespace Seq.Documentation.Auditing
{
    class AuditEventsDocumentationGenerator : SingleFileDocumentationGenerator
    {
        public AuditEventsDocumentationGenerator() : base("Seq-Audit-Events")
        {
        }

        /// <summary>
        /// Name of the field that holds the category's own description. It is excluded from the
        /// event list below.
        /// </summary>
        const string CategoryConstantName = "Category";
        
        public override void Generate(MarkdownWriter doc)
        {
            var eventCategories = typeof(AuditEventsDocumentationGenerator).Assembly.GetTypes().
                Select(t => new { type = t, attr = t.GetCustomAttribute<AuditEventCategoryAttribute>() }).
                Where(c => c.attr != null).
                OrderBy(c => c.attr.Category);

            foreach (var ec in eventCategories)
            {
                var categoryName = ec.attr.Category;

                doc.Heading(2, () => { doc.Code(categoryName); doc.Text(" category"); });

                // This is null if the type has no public Category field or the field lacks a
                // DescriptionAttribute, and both cases throw below.
                string categoryDescription = ec.type.GetField(CategoryConstantName)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
                if (categoryDescription == null)
                    throw new InvalidOperationException($"Missing category description for {categoryName}");
                doc.Paragraph(categoryDescription);

                // GetFields() returns public instance and static fields, so every public field
                // other than Category must be a documented event.
                foreach (var evt in ec.type.GetFields().Where(f => f.Name != CategoryConstantName))
                {
                    // For category "C" and field "E", this heading reads C/E followed by "
                    // operation".
                    doc.Heading(3, () => { doc.Code($"{categoryName}/{evt.Name}"); doc.Text(" operation"); });

                    string eventDescription = evt.GetCustomAttribute<DescriptionAttribute>()?.Description;
                    if (eventDescription == null)
                        throw new InvalidOperationException($"Missing event description for {categoryName}/{evt.Name}");
                    doc.Paragraph(eventDescription);

                    // The sequence attribute is required, and its Type selects which durability
                    // explanation is written.
                    var sequence = (evt.GetCustomAttribute<AuditSequenceAttribute>() ??
                                   throw new InvalidOperationException($"Missing event sequence documentation for {categoryName}/{evt.Name}")).Type;
                    doc.Paragraph(() =>
                    {
                        // Record and Begin are both stored durably before the operation proceeds,
                        // and Begin adds a later result event that may be lost. Advise may be
                        // written after completion. Any other value throws.
                        switch (sequence)
                        {
                            case AuditEventSequence.Record:
                                doc.Text("A ");
                                doc.Code("Record");
                                doc.Text(" event will be durably stored before the operation is allowed to proceed.");
                                break;
                            case AuditEventSequence.Advise:
                                doc.Text("An ");
                                doc.Code("Advise");
                                doc.Text(" event may be recorded after completion of the operation " +
                                         "and is not guaranteed to be present in the face of power outages and other disruptions.");
                                break;
                            case AuditEventSequence.Begin:
                                doc.Text("A ");
                                doc.Code("Begin");
                                doc.Text(" event will be durably stored before the operation is allowed to proceed. Following the operation a further ");
                                doc.Code("Complete");
                                doc.Text(", ");
                                doc.Code("Fail");
                                doc.Text(", or ");
                                doc.Code("Abandon");
                                doc.Text(" event will be stored to document the result of the operation, though this event may be lost " +
                                         "in the presence of power outages and other disruptions.");
                                break;
                            default:
                                throw new ArgumentOutOfRangeException($"The sequence type {sequence} is not supported.");
                        }
                    });
                }
            }
        }
    }
}
