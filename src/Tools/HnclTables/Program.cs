/*
 * Reads a grammar file of terminals and rules, builds its LR(0) item sets and transitions, fills
 * an SLR(1) action table from FOLLOW sets plus a goto table, and writes them with the symbol and
 * rule lists to two binary files. LoadBnf fills the three static lists, so it must run first;
 * BuildStates, Follow and WriteBlocks only read them. An action cell is a pair: 1 with a target
 * state, 2 with a rule index, 3 for accept, 4 for an empty cell. A rule without ':', an unknown
 * symbol or a table conflict ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Megalith.Tools.HnclTables
{
    /// <summary>
    /// Builds the SLR(1) tables hnc.digital and hnc.grammar from hnc.bnf
    /// </summary>
    class Program
    {
        /// <summary>
        /// Terminal names; a terminal's code is its position plus one, end of input is count + 1.
        /// </summary>
        private static readonly List<string> FTerms = new List<string>();
        /// <summary>
        /// Nonterminal names in the order they first stand on the left; code is position plus one.
        /// </summary>
        private static readonly List<string> FNterms = new List<string>();
        /// <summary>
        /// Rules in file order. A body symbol is a terminal code, or minus a nonterminal code. The
        /// added start rule stands last, with left side 0.
        /// </summary>
        private static readonly List<(int Left, int[] Body)> FRules = new List<(int Left, int[] Body)>();

        /// <summary>
        /// hnc.bnf and the folder for hnc.digital and hnc.grammar
        /// </summary>
        static int Main(string[] args)
        {
            // GetEncoding(1251) in WriteBlocks needs the code pages provider registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            LoadBnf(args[0]);

            // Rows of action cells (code, param) and of goto states.
            var states = BuildStates(out var transitions);
            // Terminal code c sits at column c - 1, and end of input takes the last column; with 5
            // terminals, end is 6 and each row has 6 cells.
            int end = FTerms.Count + 1;
            var actions = states.Select(s => Enumerable.Repeat((4, 0), end).ToArray()).ToList();
            var gotos = states.Select(s => Enumerable.Repeat(-1, FNterms.Count).ToArray()).ToList();
            var follow = Follow();

            for (var i = 0; i < states.Count; ++i)
            {
                // A positive key is a terminal and becomes a shift to the target state; a negative
                // key -n fills goto column n - 1.
                foreach (var t in transitions[i])
                {
                    if (t.Key > 0) SetAction(actions[i], i, t.Key, (1, t.Value));
                    else gotos[i][-t.Key - 1] = t.Value;
                }
                foreach (var item in states[i])
                {
                    if (After(item) != 0)
                        continue;
                    // The item's high bits are its rule index, which is the reduce param; the
                    // added start rule is last, so the written rules keep the same indexes.
                    var rule = item >> 8;
                    var r = FRules[rule];
                    if (r.Left == 0)
                        SetAction(actions[i], i, end, (3, 0));
                    else
                        foreach (var a in follow[r.Left - 1])
                            SetAction(actions[i], i, a, (2, rule));
                }
            }

            var dir = args[1];
            using (var f = new BinaryWriter(File.Create(Path.Combine(dir, "hnc.grammar"))))
                WriteBlocks(f, "I000001");
            using (var f = new BinaryWriter(File.Create(Path.Combine(dir, "hnc.digital"))))
            {
                WriteBlocks(f, "I000007");
                // Each table is preceded by its row and column counts; action cells go row by row
                // as two Int32s, goto cells as one Int32, -1 meaning no transition.
                f.Write(states.Count);
                f.Write(end);
                foreach (var row in actions)
                    foreach (var (code, param) in row)
                    {
                        f.Write(code);
                        f.Write(param);
                    }
                f.Write(states.Count);
                f.Write(FNterms.Count);
                foreach (var row in gotos)
                    foreach (var g in row)
                        f.Write(g);
            }
            // FRules.Count - 1 leaves out the added start rule.
            Console.WriteLine("[OK] {0} terminals, {1} nonterminals, {2} rules, {3} states", FTerms.Count, FNterms.Count, FRules.Count - 1, states.Count);
            return 0;
        }

        /// <summary>
        /// Reads the %terminals and %rules sections; '#' starts a comment
        /// </summary>
        private static void LoadBnf(string fn)
        {
            // Lines before the first % header, or under any header other than %terminals or
            // %rules, are dropped.
            var section = "";
            var bodies = new List<string[]>();
            foreach (var raw in File.ReadAllLines(fn))
            {
                var hash = raw.IndexOf('#');
                // A null separator splits on any whitespace; text from the first '#' is cut, so a
                // comment-only line yields no words.
                var words = (hash < 0 ? raw : raw.Substring(0, hash)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0].StartsWith("%"))
                    section = words[0];
                else if (section == "%terminals")
                    FTerms.AddRange(words);
                else if (section == "%rules")
                {
                    // A rule line is 'Name : symbols'; 'Name :' alone gives an empty body, which
                    // Follow treats as nullable.
                    if (words.Length < 2 || words[1] != ":")
                        Fail("rule without ':': " + raw);
                    // A nonterminal's code comes from the first rule it heads, so later lines with
                    // the same left side are its alternatives.
                    if (!FNterms.Contains(words[0]))
                        FNterms.Add(words[0]);
                    // Bodies are resolved only after the whole file is read, since a body may name
                    // a nonterminal whose first rule comes later.
                    FRules.Add((FNterms.IndexOf(words[0]) + 1, null));
                    bodies.Add(words.Skip(2).ToArray());
                }
            }
            for (var i = 0; i < bodies.Count; ++i)
            {
                FRules[i] = (FRules[i].Left, bodies[i].Select(s =>
                {
                    // Terminals are checked first, so a name that is both resolves to the
                    // terminal. With terminals a b, the rule S : a S becomes body [1, -1].
                    if (FTerms.Contains(s)) return FTerms.IndexOf(s) + 1;
                    if (FNterms.Contains(s)) return -(FNterms.IndexOf(s) + 1);
                    Fail("unknown symbol " + s + " in rule " + i);
                    // Fail ends the process, so this return only gives the lambda a value on every
                    // path.
                    return 0;
                }).ToArray());
            }
            // The added start rule: accept after the first rule's left side.
            FRules.Add((0, new[] { -FRules[0].Left }));
        }

        /// <summary>
        /// LR(0) item sets in the order they are reached from the start item; an item is rule * 256
        /// + dot
        /// </summary>
        private static List<SortedSet<int>> BuildStates(out List<Dictionary<int, int>> transitions)
        {
            // State 0 closes the start item; for rule index 3 the item is 3 << 8 = 768, and each
            // dot step adds 1. The dot has 8 bits, so bodies may hold up to 255 symbols.
            var states = new List<SortedSet<int>> { Closure(new[] { (FRules.Count - 1) << 8 }) };
            // SortedSet enumerates in order, so equal item sets join to the same key and reuse the
            // state found first.
            var index = new Dictionary<string, int> { [string.Join(",", states[0])] = 0 };
            transitions = new List<Dictionary<int, int>>();
            // The list grows while it is walked; the loop ends when no new state appears.
            for (var i = 0; i < states.Count; ++i)
            {
                var next = new Dictionary<int, int>();
                foreach (var s in states[i].Select(After).Where(s => s != 0).Distinct().ToList())
                {
                    // Goto on s keeps the items whose next symbol is s, moves each dot one step,
                    // and closes the result.
                    var target = Closure(states[i].Where(x => After(x) == s).Select(x => x + 1));
                    var key = string.Join(",", target);
                    if (!index.TryGetValue(key, out int n))
                    {
                        n = states.Count;
                        index.Add(key, n);
                        states.Add(target);
                    }
                    next[s] = n;
                }
                transitions.Add(next);
            }
            return states;
        }

        /// <summary>
        /// The symbol after the item's dot, or 0 when the dot stands at the end
        /// </summary>
        private static int After(int item)
        {
            var body = FRules[item >> 8].Body;
            // Symbol codes are never 0, since terminals start at 1 and nonterminals at -1, so 0
            // can mark a completed item.
            return (item & 255) < body.Length ? body[item & 255] : 0;
        }

        /// <summary>
        /// Adds every rule headed by a nonterminal after a dot, with its dot at 0, and repeats for
        /// the new items.
        /// </summary>
        private static SortedSet<int> Closure(IEnumerable<int> kernel)
        {
            var set = new SortedSet<int>(kernel);
            var work = new Stack<int>(set);
            while (work.Count > 0)
            {
                var s = After(work.Pop());
                if (s >= 0)
                    continue;
                // set.Add is false for an item already present, so each item is pushed at most
                // once; the start rule's left side 0 never matches.
                for (var r = 0; r < FRules.Count; ++r)
                    if (FRules[r].Left == -s && set.Add(r << 8))
                        work.Push(r << 8);
            }
            return set;
        }

        /// <summary>
        /// FOLLOW of each nonterminal, by position; end of input follows the start symbol
        /// </summary>
        private static List<HashSet<int>> Follow()
        {
            // Nullable, FIRST and FOLLOW are found together by passing over all rules until a pass
            // changes nothing.
            var nullable = new bool[FNterms.Count];
            var first = FNterms.Select(n => new HashSet<int>()).ToList();
            var follow = FNterms.Select(n => new HashSet<int>()).ToList();
            follow[FRules[0].Left - 1].Add(FTerms.Count + 1);
            for (var changed = true; changed;)
            {
                changed = false;
                foreach (var (left, body) in FRules.Where(r => r.Left > 0))
                {
                    var all = true;
                    foreach (var s in body)
                    {
                        // FIRST(left) gains each symbol's FIRST from the front of the body up to
                        // the first terminal or non-nullable nonterminal.
                        changed |= s > 0 ? first[left - 1].Add(s) : Union(first[left - 1], first[-s - 1]);
                        if (s > 0 || !nullable[-s - 1]) { all = false; break; }
                    }
                    if (all && !nullable[left - 1])
                        changed = nullable[left - 1] = true;
                    // What can follow the rest of the body follows each nonterminal in it.
                    var trailer = new HashSet<int>(follow[left - 1]);
                    // For A : B c, walking from the end sets the trailer to {c} before B is
                    // reached, so c enters FOLLOW(B); a nullable nonterminal keeps the trailer and
                    // adds its FIRST.
                    for (var k = body.Length - 1; k >= 0; --k)
                    {
                        var s = body[k];
                        if (s > 0)
                        {
                            trailer = new HashSet<int> { s };
                            continue;
                        }
                        changed |= Union(follow[-s - 1], trailer);
                        if (!nullable[-s - 1])
                            trailer = new HashSet<int>();
                        trailer.UnionWith(first[-s - 1]);
                    }
                }
            }
            return follow;
        }

        /// <summary>
        /// Reports whether anything was added, which drives Follow's loop.
        /// </summary>
        private static bool Union(HashSet<int> to, HashSet<int> from)
        {
            var count = to.Count;
            to.UnionWith(from);
            return to.Count != count;
        }

        /// <summary>
        /// Writing the same cell again is allowed; any other non-empty cell already there is a
        /// conflict and ends the run.
        /// </summary>
        private static void SetAction((int, int)[] row, int state, int column, (int, int) cell)
        {
            if (row[column - 1].Item1 != 4 && row[column - 1] != cell)
                Fail(string.Format("conflict in state {0} on {1}", state, column > FTerms.Count ? "end of input" : FTerms[column - 1]));
            row[column - 1] = cell;
        }

        /// <summary>
        /// Magic, terminals, nonterminals and rules, as DigitalProcessor.LoadFromFile reads them
        /// </summary>
        private static void WriteBlocks(BinaryWriter f, string magic)
        {
            // Names are written in code page 1251 with an Int16 byte-length prefix; the magic is
            // raw ASCII with no length.
            var enc = Encoding.GetEncoding(1251);
            f.Write(Encoding.ASCII.GetBytes(magic));
            foreach (var names in new[] { FTerms, FNterms })
            {
                f.Write((short)names.Count);
                foreach (var s in names)
                {
                    var bytes = enc.GetBytes(s);
                    f.Write((short)bytes.Length);
                    f.Write(bytes);
                }
            }
            var rules = FRules.Take(FRules.Count - 1).ToList();
            f.Write((short)rules.Count);
            foreach (var (left, body) in rules)
            {
                f.Write((short)left);
                f.Write((short)body.Length);
                foreach (var s in body)
                {
                    // Each body symbol is two Int16s: kind 0 for a terminal or 1 for a
                    // nonterminal, then its positive code.
                    f.Write((short)(s > 0 ? 0 : 1));
                    f.Write((short)Math.Abs(s));
                }
            }
        }

        /// <summary>
        /// Exits at once with code 1, so nothing after a Fail call runs.
        /// </summary>
        private static void Fail(string message)
        {
            Console.Error.WriteLine("[FATAL] {0}", message);
            Environment.Exit(1);
        }
    }
}
