/*
 * Command-line driver that compiles one HNC source file into an object file of reduced rule
 * numbers, identifiers and string literals. Main loads the grammar, hooks Compiler_FireRule and
 * parses with error recovery. Each reduction handler takes identifiers and strings from the
 * compiler, records the rule number, and handles typedef declarations and imports. Imports load
 * alias files through LoadReflectionFile. After parsing, the module's own aliases are written to
 * an .href file beside the object file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using Megalith.Model;

namespace Megalith.Tools.Hncl
{
    /// <summary>
    /// Compiler
    /// </summary>
    class Program
    {
        static string FReferencesRoot;
        static string FOutputRoot;

        private static readonly List<int> FRules = new List<int>();
        private static readonly List<string> FIdentifiers = new List<string>();
        private static readonly List<string> FStrings = new List<string>();
        private static readonly Compiler FCompiler = new Compiler();

        /// <summary>
        /// Load syntax analyzer data - grammar and rules
        /// </summary>
        static void Main(string[] args)
        {
            // Registering the code-pages provider makes Encoding.GetEncoding(1251), used by every
            // binary reader and writer here, available.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var executionpath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            FCompiler.LoadGrammar(executionpath + @"/hnc.digital", executionpath + @"/hnc.grammar");
            // Subscribed before any parsing, so no reduction is missed.
            FCompiler.FireRule += Compiler_FireRule;

            // args[0] is the source file and args[1] the object file path.
            string infile = args[0]; 
            string outfile = args[1];
            // The alias file sits next to the object file: "a.object" becomes "a.href", and so
            // does "a" or "a.obj".
            string hrefFile = Path.ChangeExtension(outfile, ".href");

            // The output directory is always an import root; a third argument names a reference
            // root, searched first, in its place.
            FReferencesRoot = FOutputRoot = Path.GetDirectoryName(Path.GetFullPath(outfile));
            if (args.Length > 2)
            {
                FReferencesRoot = args[2];
            }

            // compile 
            FCompiler.SetTextToParse(File.ReadAllText(infile));
            var result = FCompiler.Parse();
            // Each failure prints the line reached and resumes at the next '(' through ParseM. The
            // loop ends at the first call that returns parse_success, which ParseM also returns
            // once no '(' remains.
            while (result != Compiler.parse_success)
            {
                Console.WriteLine("[ERROR] Error at line {0}\n", FCompiler.GetLine());
                result = FCompiler.ParseM();
            }

            if (result == Compiler.parse_success)
            {

                // write the result
                if (args.Length >= 2)
                {
                    Console.WriteLine("[OK] Writing object file {0}", outfile);

                    // The object file is written anew, so no tail of an older, longer file stays.
                    using (BinaryWriter f = new BinaryWriter(File.Create(outfile)))
                    {
                        // Layout: an int32 rule count and the rule numbers in reduction order,
                        // then an int32 identifier count with each identifier as an int32 length
                        // plus Windows-1251 bytes, then the strings the same way. Windows-1251
                        // uses one byte per character, so Length equals the byte count.
                        f.Write(FRules.Count);
                        for (int i = 0; i < FRules.Count; ++i)
                            f.Write(FRules[i]);

                        f.Write(FIdentifiers.Count);
                        for (int i = 0; i < FIdentifiers.Count; ++i)
                        {
                            // Written last to first: if one rule added [a2, a1] and a later one
                            // added [b1], the file gets b1, a1, a2.
                            int x = FIdentifiers.Count - i - 1;
                            f.Write(FIdentifiers[x].Length);
                            var bytes = Encoding.GetEncoding(1251).GetBytes(FIdentifiers[x]);
                            f.Write(bytes);
                        }

                        f.Write(FStrings.Count);
                        for (int i = 0; i < FStrings.Count; ++i)
                        {
                            // Strings are also written last to first, so the latest literal comes
                            // first.
                            int x = FStrings.Count - i - 1;
                            f.Write(FStrings[x].Length);
                            var bytes = Encoding.GetEncoding(1251).GetBytes(FStrings[x]);
                            f.Write(bytes);
                        }
                    }

                    FCompiler.WriteReflectorData(hrefFile);
                }
            }
        }

        private static int CountIds(DRule r)
        {
            int answer = 0;
            foreach (var a in r.Right)
            {
                // Counts identifier terminals in the rule body; each one pushed a name onto
                // Identifiers.
                if (a.Typecode == Compiler.cd_term && a.Code == Compiler.cd_identifier)
                    answer++;
            }
            return answer;
        }

        /// <summary>
        /// These carry a type across reductions: rules 11 to 22 set integralType, rule 9 copies it
        /// into selectedType, and rule 8 registers an alias for selectedType.
        /// </summary>
        private static string integralType;
        private static string selectedType;

        // handles each reduced rule
        private static void Compiler_FireRule(int RuleNumber)
        {
            var r = FCompiler.RuleAtPos(RuleNumber);
            // Takes one name per identifier terminal in the rule body; a rule with none takes
            // nothing.
            int id_count = CountIds(r);
            while (id_count > 0)
            {
                // Identifiers are popped newest first, so FIdentifiers holds a rule's names in
                // reverse source order.
                FIdentifiers.Add(FCompiler.PopId());
                id_count--;
            }

            // Rule 69 takes one string literal, oldest first; PopString gives null if none is
            // queued.
            if (RuleNumber == 69) FStrings.Add(FCompiler.PopString());

            FRules.Add(RuleNumber);

            switch (RuleNumber)
            {
                // ProducedDatatype
                case 11: integralType = "int8"; break;
                case 12: integralType = "int16"; break;
                case 13: integralType = "int32"; break;
                case 14: integralType = "int64"; break;
                case 15: integralType = "uint8"; break;
                case 16: integralType = "uint16"; break;
                case 17: integralType = "uint32"; break;
                case 18: integralType = "uint64"; break;
                case 19: integralType = "string"; break;
                case 20: integralType = "bool"; break;
                case 21: integralType = "any"; break;
                case 22: integralType = "list"; break;
                case 9: selectedType = integralType; break;
                case 8:
                    // The alias is the identifier most recently added to FIdentifiers, which may
                    // come from this reduction or an earlier one; registering the same alias twice
                    // makes Register throw.
                    FCompiler.Register(FIdentifiers[FIdentifiers.Count - 1], selectedType);
                    break;

                // Import
                case 155:
                    // The import name is the latest identifier plus ".href", so "core" loads
                    // core.href.
                    var path = FIdentifiers.Last() + ".href";
                    Console.WriteLine("[HNCL] importing {0}\n", path);
                    LoadReflectionFile(FReferencesRoot, FOutputRoot, path);
                    Console.WriteLine("Import completed");
                    break;


                default:
                    break;
            }
        }

        /// <summary>
        /// Load reflection data from href path
        /// </summary>
        /// <param name="refpath">If file is absent in output directory, we have to specify full path</param>
        /// <param name="outpath"></param>
        /// <param name="name"></param>
        private static void LoadReflectionFile(string refpath, string outpath, string name)
        { 
            // Tries the name as given and then lowercased, first under refpath and then under
            // outpath: "Core.href" is tried as Core.href and then core.href in each root. With no
            // third argument both roots are the output directory, so the same two paths are tried
            // twice.
            var path = refpath + Path.DirectorySeparatorChar + name;
            if (!File.Exists(path))
                path = refpath + Path.DirectorySeparatorChar + name.ToLower();
            if (!File.Exists(path))
                path = outpath + Path.DirectorySeparatorChar + name;
            if (!File.Exists(path))
                path = outpath + Path.DirectorySeparatorChar + name.ToLower();
            
            if (File.Exists(path)) 
            {                
                FCompiler.LoadReflectorData(path);
            }
            else
            {
                // A missing file is reported with the last path tried, and parsing continues
                // without those aliases.
                Console.WriteLine("[FATAL] {0} not found\n", path);
            }
        }
    }

}
