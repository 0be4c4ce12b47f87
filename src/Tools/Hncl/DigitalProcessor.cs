/*
 * Loads a grammar's rule list from a binary file and hands rules to the parser by zero-based
 * index. The file holds terminal names, nonterminal names and rules, each block being a 16-bit
 * count followed by its entries. This is the same layout as the first blocks of the tables file
 * Compiler.LoadGrammar reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Megalith.Tools.Hncl
{

    /// <summary>
    /// Grammar processor
    /// </summary>
    internal class DigitalProcessor
    {
        /// <summary>
        /// Rule i here is the rule selected by an action-table reduce entry whose param is i.
        /// </summary>
        private List<DRule> FRules; // rules of grammar, terminals and nonterminals description
        private List<XSymbol> FTerm;
        private List<XSymbol> FNterm;

        /// <summary>
        /// Load .digitals file
        /// </summary>
        /// <param name="fn">Path to .digitals file</param>
        public bool LoadFromFile(string fn)
        {
            // The lists are replaced on each call, so loading again discards the previous grammar.
            FTerm = new List<XSymbol>();
            FNterm = new List<XSymbol>();
            FRules = new List<DRule>();

            using (BinaryReader f = new BinaryReader(File.OpenRead(fn)))
            {
                // identifier block
                string magic = "I000001";
                var b = f.ReadBytes(7);
                // Only the first header byte is compared; on a mismatch the lists stay empty and
                // RuleAtPos returns null for every index.
                if (magic[0] != b[0])
                    return false;

                // terminals block
                int termcnt = f.ReadInt16();
                for (var i = 0; i < termcnt; i++)
                {
                    short len = f.ReadInt16();
                    var s = Encoding.GetEncoding(1251).GetString(f.ReadBytes(len));
                    // Symbols get codes 1, 2, 3 and so on in file order.
                    FTerm.Add(new XSymbol { Code = i + 1, Value = s });
                }

                // nonterminals block
                short ntermcnt = f.ReadInt16();
                for (var i = 0; i < ntermcnt; i++)
                {
                    short len = f.ReadInt16();
                    var s = Encoding.GetEncoding(1251).GetString(f.ReadBytes(len));
                    FNterm.Add(new XSymbol { Code = i + 1, Value = s });
                }

                // rules block
                short cnt = f.ReadInt16();
                for (var i = 0; i < cnt; i++)
                {
                    // Each rule is its left nonterminal code, a body length r, then r pairs of
                    // symbol kind and code; Count copies r so the parser knows how many stack
                    // entries to pop.
                    short l = f.ReadInt16();
                    short r = f.ReadInt16();
                    DRule rl = new DRule();
                    rl.Left = l;
                    for (int j = 0; j < r; ++j)
                    {
                        short tc = f.ReadInt16();
                        short cd = f.ReadInt16();
                        rl.Right.Add(new XCoder { Typecode = tc, Code = cd });
                    }
                    rl.Count = r;
                    FRules.Add(rl);
                }
                return true;
            }
        }

        /// <summary>
        /// Get rule by position.
        /// </summary>
        /// <param name="x">Rule index</param>
        public DRule RuleAtPos(int x)
        {
            // An index at or past the end gives null, which the parser turns into
            // parse_grammarerror.
            if (x < FRules.Count)
                return FRules[x];
            else
                return null;
        }
    }

}
