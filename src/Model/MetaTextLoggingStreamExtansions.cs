using Megalith.Meta;
using System.Runtime.CompilerServices;

namespace Megalith.Model
{
    /// <summary>
    /// nice extansions for making messages with less verbosity
    /// </summary>
    public static class MetaTextLoggingStreamExtansions
    {
        /// <summary>
        /// Register quickfix error for node with fixes
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Error(this IMetaTextLoggingStream stream, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix)
        {
            stream.RegisterMessage(Severity.Error, mode, node, message,quickFix);
        }

        /// <summary>
        /// Checks if node has at least one node. If not, it gives you the quick fix action
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AssertHaveNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, IMessageDecoder decoder, string error, IQuickFixAction action = null)
        {
            // Only an empty node list is reported; the message text comes from the decoder with
            // the "Error" key.
            if (l.Nodes.Count == 0)
                reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.Key, l, decoder.FormatMessage("Error", error), action);
        }

        /// <summary>
        /// Registers error on every child node, with a quick fix action for each when a factory is given
        /// </summary>
        public static void ReportErrorOnAllNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, MetaTextSelectionMode mode, string error, IQuickFixActionFactory action = null)
        {
            // Without a factory the messages carry no quick fix; with one, each node gets its own
            // action from Create.
            if (action == null)
            {
                foreach (var i in l.Nodes)
                    reporter.RegisterMessage(Severity.Error, mode, i, error);
            }
            else
            {
                foreach (var i in l.Nodes)
                    reporter.RegisterMessage(Severity.Error, mode, i, error, action.Create(i));
            }
        }
        /// <summary>
        /// Registers error on child nodes starting from the given index
        /// </summary>
        public static void ReportErrorOnNodesFrom(this IMetaTextLoggingStream reporter, MetaTextLine l, int start, string error)
        {
            // A start at or past the node count reports nothing. A negative start would throw on
            // the first index.
            if (l.Nodes.Count > start)
            {
                for (var i = start; i < l.Nodes.Count; ++i)
                    reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.AllText, l.Nodes[i], error);
            }
        }
    }
}
