/*
 * Unit tests for the meta text reporting helpers, the index selector and RegexCache, run against a
 * RecordingStream so each test can check the recorded severity, mode, line, text and quick fixes.
 * xUnit builds a new MetaTextTests for each test, so every test starts with an empty log and
 * shares only the inspection with severity Error and text missing. Line builds a parent with one
 * childless node per key. Fix and FixFactory let a test tell which line a quick fix was made for,
 * and Decoder joins key and text with '|' so both parts show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Megalith.Meta;
using Megalith.Model;
using Xunit;

namespace Megalith.Tests
{
    /// <summary>
    /// The caller's logging stream: records every message it is handed
    /// </summary>
    class RecordingStream : IMetaTextLoggingStream
    {
        /// <summary>
        /// Keeps the fix array as handed in, so tests can check its count and its instances.
        /// </summary>
        public readonly List<(Severity Severity, MetaTextSelectionMode Mode, MetaTextLine Line, string Message, IQuickFixAction[] Fixes)> Messages = new();

        public void RegisterMessage(Severity severity, MetaTextSelectionMode mode, MetaTextLine line, string message, params IQuickFixAction[] quickFix)
        {
            Messages.Add((severity, mode, line, message, quickFix));
        }
    }

    class Fix : IQuickFixAction
    {
        public MetaTextLine Line;
    }

    class FixFactory : IQuickFixActionFactory
    {
        public IQuickFixAction Create(MetaTextLine line) => new Fix { Line = line };
    }

    class Decoder : IMessageDecoder
    {
        public string FormatMessage(string key, string text) => key + "|" + text;
    }

    class Sample
    {
        /// <summary>
        /// Index 1 with no inspection: the tests expect the second child's key, or null with
        /// nothing reported when it is missing.
        /// </summary>
        [KeyNameByIndexSelector(1)]
        public string Second { get; set; }
    }

    public class MetaTextTests
    {
        readonly RecordingStream log = new RecordingStream();
        readonly Inspection inspection = new Inspection { Severity = Severity.Error, Error = "missing" };

        static MetaTextLine Line(string key, params string[] children)
        {
            var line = new MetaTextLine { Key = key };
            foreach (var c in children)
                line.Nodes.Add(new MetaTextLine { Key = c });
            return line;
        }

        [Fact]
        public void DiagnosticsReportTheInspectionOnTheLineOrEachChild()
        {
            var root = Line("root", "a", "b");
            log.RegisterMessage(MetaTextSelectionMode.AllText, root, inspection);
            log.RegisterErrorOnAllChildNodes(root, inspection);
            // A line with no children must add nothing, so all three messages come from the first
            // two calls.
            log.RegisterErrorOnAllChildNodes(Line("empty"), inspection);

            Assert.Equal(new[] { "root", "a", "b" }, log.Messages.Select(m => m.Line.Key));
            Assert.All(log.Messages, m => Assert.Equal((Severity.Error, "missing"), (m.Severity, m.Message)));
            // The line itself is reported in the mode passed, AllText; messages on children use
            // Key.
            Assert.Equal(new[] { MetaTextSelectionMode.AllText, MetaTextSelectionMode.Key, MetaTextSelectionMode.Key }, log.Messages.Select(m => m.Mode));
        }

        [Fact]
        public void ErrorPassesItsQuickFixes()
        {
            var fix = new Fix();
            log.Error(MetaTextSelectionMode.Key, Line("x"), "bad", fix);
            var m = Assert.Single(log.Messages);
            Assert.Equal((Severity.Error, "bad"), (m.Severity, m.Message));
            // The fix passed to Error must arrive alone and as the same instance.
            Assert.Same(fix, Assert.Single(m.Fixes));
        }

        [Fact]
        public void AssertHaveNodesReportsOnlyAnEmptyLineWithTheDecodedText()
        {
            log.AssertHaveNodes(Line("full", "a"), new Decoder(), "no nodes");
            Assert.Empty(log.Messages);

            var empty = Line("empty");
            log.AssertHaveNodes(empty, new Decoder(), "no nodes");
            var m = Assert.Single(log.Messages);
            Assert.Same(empty, m.Line);
            // The expected text shows the decoder was handed key Error and the given text.
            Assert.Equal((MetaTextSelectionMode.Key, "Error|no nodes"), (m.Mode, m.Message));
        }

        [Fact]
        public void ReportErrorOnAllNodesGivesEachNodeItsOwnFixOnlyWithAFactory()
        {
            var root = Line("root", "a", "b");
            log.ReportErrorOnAllNodes(root, MetaTextSelectionMode.AllText, "plain");
            Assert.All(log.Messages, m => Assert.Empty(m.Fixes));

            log.Messages.Clear();
            log.ReportErrorOnAllNodes(root, MetaTextSelectionMode.AllText, "fixed", new FixFactory());
            // Only the children are reported, not root, and each gets a fix made for its own line.
            Assert.Equal(new[] { "a", "b" }, log.Messages.Select(m => m.Line.Key));
            Assert.All(log.Messages, m => Assert.Same(m.Line, ((Fix)Assert.Single(m.Fixes)).Line));
        }

        [Fact]
        public void ReportErrorOnNodesFromStartsAtTheIndexAndIgnoresOnePastTheEnd()
        {
            var root = Line("root", "a", "b", "c");
            log.ReportErrorOnNodesFrom(root, 1, "late");
            Assert.Equal(new[] { "b", "c" }, log.Messages.Select(m => m.Line.Key));

            log.Messages.Clear();
            // Index 3 equals the child count, so nothing is reported and no exception is expected.
            log.ReportErrorOnNodesFrom(root, 3, "late");
            Assert.Empty(log.Messages);
        }

        [Fact]
        public void SelectorFromTheAttributeGivesTheKeyAtItsIndex()
        {
            var property = typeof(Sample).GetProperty(nameof(Sample.Second));
            var selector = property.GetCustomAttribute<MetaTextSelectAttribute>().Selector;
            Assert.Equal("b", selector.Select(typeof(string), Line("root", "a", "b"), log));

            // With one child the attribute's selector returns null and, having no inspection,
            // reports nothing.
            Assert.Null(selector.Select(typeof(string), Line("root", "a"), log));
            Assert.Empty(log.Messages);
        }

        [Fact]
        public void SelectorReportsItsInspectionWhenTheKeyIsMissing()
        {
            var root = Line("root", "a");
            // The same index with an inspection reports it once, on the parent line, in Key mode.
            Assert.Null(new KeyNameByIndexSelector(1, inspection).Select(typeof(string), root, log));
            var m = Assert.Single(log.Messages);
            Assert.Equal((MetaTextSelectionMode.Key, "missing"), (m.Mode, m.Message));
            Assert.Same(root, m.Line);
        }

        [Fact]
        public void RegexCacheMatchesAndKeepsOneRegexAPattern()
        {
            Assert.True(RegexCache.Match("^a+b$", "aab"));
            Assert.False(RegexCache.Match("^a+b$", "ba"));
            // Getting the same instance twice shows the regex for a pattern is kept and reused.
            Assert.Same(RegexCache.QueryExpression("^a+b$"), RegexCache.QueryExpression("^a+b$"));
        }
    }
}
