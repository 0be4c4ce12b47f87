/*
 * Runs each meta text reporting helper once on a small order tree, with a console stream that
 * prints every message it gets, then fills a value through the selector attached to
 * Order.FirstItem and tries a RegexCache match. All helpers report through the one
 * ConsoleLoggingStream, so messages appear on the console in call order.
 */
using System;
using System.Reflection;
using Megalith.Meta;
using Megalith.Model;

namespace Megalith.Examples
{
    /// <summary>
    /// Prints every message that the library reports
    /// </summary>
    class ConsoleLoggingStream : IMetaTextLoggingStream
    {
        public void RegisterMessage(Severity severity, MetaTextSelectionMode mode, MetaTextLine line, string message, params IQuickFixAction[] quickFix)
        {
            Console.WriteLine("{0} [{1}] {2}: {3} ({4} quick fix)", severity, mode, line.Key, message, quickFix.Length);
        }
    }

    class Decoder : IMessageDecoder
    {
        public string FormatMessage(string key, string text) => key + ": " + text;
    }

    class Order
    {
        [KeyNameByIndexSelector(0)]
        public string FirstItem { get; set; }
    }

    class Program
    {
        static void Main()
        {
            var order = new MetaTextLine { Key = "order" };
            order.Nodes.Add(new MetaTextLine { Key = "apple" });
            order.Nodes.Add(new MetaTextLine { Key = "pear" });
            var empty = new MetaTextLine { Key = "basket" };
            var log = new ConsoleLoggingStream();

            log.Error(MetaTextSelectionMode.AllText, order, "order is closed");
            log.AssertHaveNodes(empty, new Decoder(), "basket has no items");
            log.ReportErrorOnAllNodes(order, MetaTextSelectionMode.Key, "item is out of stock");
            // Starts at index 1 of the two children; the library's tests expect only the nodes
            // from that index on, here pear, to be reported.
            log.ReportErrorOnNodesFrom(order, 1, "only one item is allowed");
            var inspection = new Inspection { Severity = Severity.Error, Error = "no items" };
            log.RegisterErrorOnAllChildNodes(order, inspection);

            var property = typeof(Order).GetProperty(nameof(Order.FirstItem));
            // The tests show an index selector picking the child key at its index, so index 0
            // should give apple for this order.
            var selector = property.GetCustomAttribute<MetaTextSelectAttribute>().Selector;
            Console.WriteLine("first item: {0}", selector.Select(property.PropertyType, order, log));
            // The result is dropped; this call is here for what the selector sends to log.
            new KeyNameByIndexSelector(0, inspection).Select(typeof(string), empty, log);

            Console.WriteLine("order matches ^or: {0}", RegexCache.Match("^or", order.Key));
        }
    }
}
