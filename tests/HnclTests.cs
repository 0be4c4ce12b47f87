/*
 * Runs the hncl compiler as a separate dotnet process on small source files and inspects the
 * object and .href files it writes. Each test instance creates its own temporary folder and
 * deletes it in Dispose, and xUnit builds a new instance per test, so tests share no files. Hncl
 * asserts exit code 0 on every run, so tests expecting [ERROR] or [FATAL] lines still require a
 * normal finish. ReadObject parses the object format and fails the test if bytes are left over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Megalith.Tests
{
    /// <summary>
    /// Runs the built hncl, with the tables beside it, on source files that each test writes
    /// </summary>
    public class HnclTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("hncl").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Returns the full path so it can be passed straight to hncl.
        /// </summary>
        string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static string Hncl(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "hncl.dll"));
            foreach (var a in args)
                start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            // Output is read asynchronously before waiting, so a full output pipe cannot stall the
            // child while the test waits for its exit.
            var reading = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000))
            {
                p.Kill();
                Assert.Fail("hncl did not finish");
            }
            var output = reading.Result;
            // The whole output is the failure message, so a nonzero exit shows what hncl printed.
            Assert.True(p.ExitCode == 0, output);
            return output;
        }

        /// <summary>
        /// Rule numbers, identifiers and strings, checking that nothing follows them
        /// </summary>
        static (List<int> Rules, List<string> Ids, List<string> Strings) ReadObject(string path)
        {
            using var f = new BinaryReader(File.OpenRead(path));
            var rules = new List<int>();
            // Layout: an Int32 count of Int32 rule numbers, then identifiers and then strings,
            // each an Int32 count of entries holding an Int32 byte length and Latin-1 bytes.
            for (var n = f.ReadInt32(); n > 0; --n)
                rules.Add(f.ReadInt32());
            var names = new List<string>[] { new List<string>(), new List<string>() };
            foreach (var list in names)
                for (var n = f.ReadInt32(); n > 0; --n)
                    list.Add(Encoding.Latin1.GetString(f.ReadBytes(f.ReadInt32())));
            // Position equal to Length proves nothing follows the last list.
            Assert.Equal(f.BaseStream.Length, f.BaseStream.Position);
            return (rules, names[0], names[1]);
        }

        [Fact]
        public void CompileWritesRulesIdentifiersAndStrings()
        {
            // Two templates: t with a doc string and one uint8 field, u with only a doc string.
            var output = Hncl(Write("a.hnc", "(template t \"first\" n : uint8;)\n(template u \"second\")\n"), Path.Combine(dir, "a.object"));
            Assert.Contains("[OK] Writing object file", output);
            var (rules, ids, strings) = ReadObject(Path.Combine(dir, "a.object"));
            Assert.Equal(new[] { 69, 79, 15, 9, 10, 37, 33, 31, 25, 69, 79, 37, 31, 25, 2, 1, 1, 0 }, rules);
            Assert.Equal(new[] { "u", "t", "n" }, ids);
            Assert.Equal(new[] { "second", "first" }, strings);
            // The source has no typedef, so no .href file is expected.
            Assert.False(File.Exists(Path.Combine(dir, "a.href")));
        }

        [Fact]
        public void SyntaxErrorNamesItsLineAndParsingResumesAtTheNextForm()
        {
            var output = Hncl(Write("e.hnc", "(namespace a)\n(template t n : uint8;)\n(template 5 + )\n(template u m : bool;)\n"), Path.Combine(dir, "e.object"));
            Assert.Contains("[ERROR] Error at line 3", output);
            var ids = ReadObject(Path.Combine(dir, "e.object")).Ids;
            Assert.Equal(new[] { "u", "m", "t", "n", "a" }, ids);
        }

        [Fact]
        public void VariablesWildcardsGlobalsAndCharsLexToTheirCodes()
        {
            // Covers ?x, $?y, a spaced '$ ?', $?, a ?*g* global and a char literal; only the
            // absence of errors and one identifier are checked.
            var output = Hncl(Write("v.hnc", "(global ?*g* = 1)\n(rule r (f (a ?x) (b $?y) (c $ ?) (d $?) (e ?*g*)) => print('c');)\n"), Path.Combine(dir, "v.object"));
            Assert.DoesNotContain("[ERROR]", output);
            Assert.Contains("99", ReadObject(Path.Combine(dir, "v.object")).Ids);
        }

        [Fact]
        public void TypedefWritesItsAliasAndLaterUsesReadAsTheType()
        {
            Hncl(Write("base.hnc", "(typedef uint16 qty)\n(template t n : qty;)\n"), Path.Combine(dir, "base.object"));
            // The .href file holds the alias and then its type, each ended by a NUL, beside the
            // object file.
            Assert.Equal("qty\0uint16\0", File.ReadAllText(Path.Combine(dir, "base.href")));
            Assert.Equal(new[] { 16, 9, 8, 6, 80, 16, 9, 10, 37, 33, 31, 25, 2, 1, 1, 0 }, ReadObject(Path.Combine(dir, "base.object")).Rules);
        }

        [Fact]
        public void ImportFindsAliasesInTheOutputFolderOrTheReferenceRoot()
        {
            Hncl(Write("base.hnc", "(typedef uint16 qty)\n"), Path.Combine(dir, "base.object"));
            var shop = Write("shop.hnc", "(import base)\n(template o n : qty;)\n");
            // Both runs must give the same rules: first with base.href in the output folder, then
            // with the output in a subfolder and the test folder passed as a third argument.
            var expected = new[] { 155, 5, 80, 16, 9, 10, 37, 33, 31, 25, 2, 1, 1, 0 };

            Assert.DoesNotContain("[FATAL]", Hncl(shop, Path.Combine(dir, "shop.object")));
            Assert.Equal(expected, ReadObject(Path.Combine(dir, "shop.object")).Rules);

            var other = Path.Combine(dir, "rules", "shop.object");
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            Assert.DoesNotContain("[FATAL]", Hncl(shop, other, dir));
            Assert.Equal(expected, ReadObject(other).Rules);
        }

        [Fact]
        public void MissingImportIsReportedAndCompilingGoesOn()
        {
            var output = Hncl(Write("m.hnc", "(import nowhere)\n(namespace x)\n"), Path.Combine(dir, "m.object"));
            // A missing import is reported as [FATAL], yet the run exits 0 and the import's name
            // is still among the identifiers.
            Assert.Matches(@"\[FATAL\] .*nowhere\.href not found", output);
            Assert.Equal(new[] { "x", "nowhere" }, ReadObject(Path.Combine(dir, "m.object")).Ids);
        }

        [Fact]
        public void ShorterModuleReplacesTheWholeObjectFile()
        {
            var obj = Path.Combine(dir, "s.object");
            Hncl(Write("long.hnc", "(template t \"doc\" a : uint8; b : string; c : list;)\n"), obj);
            Hncl(Write("short.hnc", "(namespace x)\n"), obj);
            var (rules, ids, strings) = ReadObject(obj);
            // ReadObject rejects trailing bytes, so this shows that no tail from the longer object
            // survives.
            Assert.Equal(new[] { 3, 2, 1, 0 }, rules);
            Assert.Equal(new[] { "x" }, ids);
            Assert.Empty(strings);
        }
    }
}
