/*
 * Forwards an Inspection's severity and error text to an IMetaTextLoggingStream. It can report on
 * one line in a chosen selection mode, or once for each child node with key selection.
 */
using Megalith.Meta;

namespace Megalith.Model
{
    public static class DiagnosticsExtensions
    {
        public static void RegisterMessage(this IMetaTextLoggingStream reporter, MetaTextSelectionMode mode, MetaTextLine l, Inspection inspection)
        {
            reporter.RegisterMessage(inspection.Severity, mode, l, inspection.Error);
        }

        public static void RegisterErrorOnAllChildNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, Inspection inspection)
        {
            foreach (var node in l.Nodes)
                reporter.RegisterMessage(inspection.Severity, MetaTextSelectionMode.Key, node, inspection.Error);
        }
    }
}
