/*
 * Turns HNC source text into a sequence of reduced grammar rules, using a table-driven SLR(1)
 * parser. LoadGrammar reads the terminal names and the action and goto tables from one binary file
 * and the rule list from another. SetTextToParse then supplies the text, and Parse or ParseM drive
 * GetLexeme against the tables. Each reduction raises FireRule with the rule's index, and a
 * handler pulls the queued names and string literals through PopId and PopString. Typedef aliases,
 * registered during parsing or loaded from reflection files, rewrite words before keyword lookup.
 * WriteReflectorData saves only the module's own aliases.
 */
using Megalith.Meta;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Megalith.Tools.Hncl
{
    /// <summary>
    /// SLR(1) parser of the HNC language
    /// </summary>
    class Compiler
    {
        #region constants

        // Types of actions
        private const int at_shift = 1,  // Move
                  at_reduce = 2, // Reduce
                  at_accept = 3, // Success
                  at_error = 4;  // Error

        // Error code 
        private const int gt_error = -1;

        // lexeme types
        private const int cd_keyword = 1;   // keyword
        /// <summary>
        /// This is also the terminal code the lexer gives every identifier and character literal,
        /// and Program.CountIds matches rule symbols against it, so the identifier terminal must be
        /// the second name in the tables file's terminal list.
        /// </summary>
        public const int cd_identifier = 2;   // identifier
        private const int cd_charconst = 3;   // char const 
        private const int cd_intconst = 4;   // integer const
        private const int cd_floatconst = 5;   // float const
        private const int cd_variable = 6;   // variable
        private const int cd_symbol = 7;   // symbol
        private const int cd_stringconst = 8;   // string const

        // Symbol types
        public const int cd_term = 0;  // terminal
        private const int cd_nterm = 1;   // nonterminal
        private const int cd_marker = 2;   // marker

        /// <summary>
        /// Error in type resolution
        /// </summary>
        private const int cd_typeError = -7;
        private const int cd_codeError = -7;

        // End of language processing
        public const int parse_success = -7;

        // Possible results of parse
        private const int parse_error = -13;
        private const int parse_reduce = 7;
        private const int parse_shift = 13;
        /// <summary>
        /// Returned when a reduce entry names a rule index past the end of the rules file's list.
        /// </summary>
        private const int parse_grammarerror = 600;
        #endregion

        #region tables

        /// <summary>
        /// Action matrix (shift, reduce, accept, error)
        /// </summary>
        private List<List<XActionCell>> action_table;

        /// <summary>
        /// Goto matrix
        /// </summary>
        private List<List<int>> goto_table;

        /// <summary>
        /// Number of distinct terminal symbols
        /// </summary>
        private int termcnt;

        /// <summary>
        /// Number of distinct non-terminal symbols
        /// </summary>
        private int ntermcnt;

        /// <summary>
        /// Compiled source code
        /// </summary>
        private string source;
        #endregion

        #region initialization
        /// <summary>
        /// allocate memory for action matrix
        /// </summary>
        private void PrepareAction(int x)
        {
            // Every cell starts as at_error, so any state and terminal pair that the tables file
            // leaves unset rejects the input.
            action_table = new List<List<XActionCell>>();
            for (var i = 0; i < x; ++i)
            {
                var row = new List<XActionCell>();
                // Terminal codes run from 1 to termcnt and the end-of-input code is termcnt + 1,
                // stored at column code - 1; with termcnt = 70 the columns are 0..70 and the end
                // marker sits in column 70.
                int width = 1 + termcnt; // (1 + termcnt) + <$>
                for (var j = 0; j < width; ++j)
                {
                    row.Add(new XActionCell { code = at_error });
                }
                action_table.Add(row);
            }
        }

        /// <summary>
        /// allocate memory for goto matrix
        /// </summary>
        void PrepareGoto(int x)
        {
            goto_table = new List<List<int>>();
            for (var i = 0; i < x; ++i)
            {
                List<int> row = new List<int>();
                // One column per nonterminal, indexed by nonterminal code minus one; entries the
                // file does not set stay gt_error.
                for (int j = 0; j < ntermcnt; ++j)
                    row.Add(gt_error);
                goto_table.Add(row);
            }
        }
        #endregion

        /// <summary>
        /// Detect lexeme associated with given token 
        /// </summary>
        /// <param name="szToken"></param>
        /// <param name="typecode"></param>
        private void DetectLexemeCode(string szToken, int typecode = cd_symbol)
        {
            // Every spelling GetLexeme passes in, including the "<string>" placeholder, must be a
            // terminal name from the tables file; on a miss the message is printed and the current
            // process is killed, so control never returns to the parser.
            if (terminalCodes.TryGetValue(szToken, out int param))
            {
                lex.typecode = typecode;
                lex.param = param;
            }
            else
            {
                Console.WriteLine("[FATAL] Unknown token {0}\n", szToken);
                Process.GetCurrentProcess().Kill();
            }
        }

        #region typedef code

        /// <summary>
        /// Register new typedef alias
        /// </summary>
        /// <param name="alias">Alias</param>
        /// <param name="type">Type</param>
        public void Register(string alias, string type)
        {

            // Dictionary.Add throws if the alias is already present, including an alias loaded
            // earlier from an imported reflection file.
            typedefs.Add(alias, type);
            // localTypedefs holds only aliases declared in this module, so the written reflection
            // file never repeats imported aliases.
            localTypedefs.Add(alias, type);
        }

        /// <summary>
        /// Translate type if needed
        /// </summary>
        /// <param name="x"></param>
        private string Translate(string x)
        {
            // A single lookup, not repeated: with aliases a -> b and b -> int32, "a" becomes "b";
            // a word with no alias comes back unchanged.
            if (typedefs.TryGetValue(x, out string type))
                return type;
            else
                return x;
        }
        #endregion

        #region SLR(1) compiler compiler

        /// <summary>
        /// Init parser from grammar file
        /// </summary>
        /// <param name="tablesFile">Path to parser tables</param>
        /// <param name="rulesFile">Path to rules file</param>
        public void LoadGrammar(string tablesFile, string rulesFile)
        {
            // terminalCodes is not cleared here, so this runs once per instance; a second call
            // would reach Dictionary.Add with a terminal name already present.
            goto_table = new List<List<int>>();
            action_table = new List<List<XActionCell>>();

            using (var f = new BinaryReader(File.OpenRead(tablesFile)))
            {
                // check file magic - 7 bytes
                string magic = "I000007"; var b = f.ReadBytes(7);
                // Only the first of the seven header bytes is compared; when it differs, every
                // table block is skipped and both tables stay empty.
                if (magic[0] == b[0])
                {
                    // block of terminals
                    termcnt = f.ReadInt16();
                    for (var i = 0; i < termcnt; ++i)
                    {
                        var s = Encoding.GetEncoding(1251).GetString(f.ReadBytes(f.ReadInt16()));
                        // Terminals get codes 1, 2, 3 and so on in file order; these are the codes
                        // the lexer reports and the action-table columns are indexed by.
                        terminalCodes.Add(s, i + 1);
                    }
                    // block of nonterminals
                    ntermcnt = f.ReadInt16();
                    for (int i = 0; i < ntermcnt; ++i)
                    {
                        // Nonterminal names are read only to move past them.
                        f.ReadBytes(f.ReadInt16());
                    }
                    short cnt = f.ReadInt16();
                    // block of rules
                    for (var i = 0; i < cnt; ++i)
                    {
                        // Each rule is a left code, a body length z and z pairs of shorts, all
                        // discarded; the rules the parser uses come from the rules file.
                        f.ReadInt16(); var z = f.ReadInt16();
                        for (var j = 0; j < z; ++j)
                        {
                            f.ReadInt16(); f.ReadInt16();
                        }
                    }

                    int rcount = f.ReadInt32(), dcount = f.ReadInt32();
                    // Two spare rows beyond rcount stay all at_error, as do any columns past
                    // dcount in each row.
                    PrepareAction(rcount + 2);
                    // fill the action matrix
                    for (var i = 0; i < rcount; ++i)
                    {
                        for (var j = 0; j < dcount; ++j)
                        {
                            var c = f.ReadInt32(); var d = f.ReadInt32();
                            // code is one of at_shift to at_error; param is the target state for a
                            // shift and the zero-based rule index for a reduce, as Parse reads
                            // them.
                            action_table[i][j].code = c;
                            action_table[i][j].param = d;
                        }
                    }

                    // create goto matrix
                    int xcount = f.ReadInt32(), dcount1 = f.ReadInt32();
                    // Filled the same way: rows are states and columns are nonterminal code minus
                    // one, with two spare rows left at gt_error.
                    PrepareGoto(xcount + 2);
                    // and fill it
                    for (int i = 0; i < xcount; ++i)
                    {
                        for (var j = 0; j < dcount1; ++j)
                            goto_table[i][j] = f.ReadInt32();
                    }
                }
            }

            // Loads the rule list whose positions the reduce entries' param values select.
            digital_processor.LoadFromFile(rulesFile);

        }

        /// <summary>
        /// Returns true while a character belongs to the current word and false at a separator. In
        /// namespace mode '=' and '.' are not separators, so "a.b.c" after using stays one word.
        /// Characters in neither list, such as '*', '?' or '"', never end a word, so "a*b" reads as
        /// one word.
        /// </summary>
        private bool CheckDivider(char c)
        {
            if (g_Namespace)
            {
                if (c == '\r' || c == '\n' || c == ' ' || c == '\t' || c == ',' || c == ';' || c == '[' || c == ']' || c == '+' || c == '<' ||
                   c == '!' || c == ':' || c == '^' || c == '-' || c == '>' || c == '(' || c == ')')
                    return false;
                return true;
            }
            if (c == '\r' || c == '\n' || c == ' ' || c == '=' || c == '.' || c == '\t' || c == ',' || c == ';' || c == '[' || c == ']' || c == '<' || c == '-' ||
               c == ':' || c == '!' || c == '>' || c == '^' || c == '+' || c == '(' || c == ')')
                return false;
            return true;
        }

        /// <summary>
        /// Lexer
        /// </summary>
        private void GetLexeme()
        {
            // Whitespace, "//" comments and a '$' not followed by '?' only move counter and keep
            // the loop going; every other case sets lex and returns exactly one lexeme.
            // Two-character operators are found by peeking at source[counter + 1].
            while (counter < length)
            {
                switch (source[counter])
                {
                    case '/':
                        // The comment scan stops on the '\n' without consuming it, so the next
                        // pass through the '\n' case still counts the line.
                        if (source[counter + 1] == '/')
                        {
                            while (counter < length && source[counter] != '\n') counter++;
                        }
                        else if (source[counter + 1] == '=')
                        {
                            counter += 2; DetectLexemeCode("/=", cd_symbol); return;
                        }
                        else
                        {
                            counter = counter + 1; DetectLexemeCode("/", cd_symbol); return;
                        }
                        break;

                    case ' ':
                        counter++;
                        break;

                    case '\t':
                        counter++;
                        break;

                    case '\r':
                        counter++;
                        break;

                    case '\n':
                        counter++;
                        // line counts from 1, so an error on the first line reports 1.
                        line++;
                        break;

                    case '!':
                        if (source[counter + 1] == '=')
                        {
                            counter += 2;
                            DetectLexemeCode("!=", cd_symbol);
                        }
                        else
                        {
                            counter++;
                            DetectLexemeCode("!", cd_symbol);
                        }
                        return;

                    // Longest match on the next character only: ">>=" lexes as ">>" followed by
                    // "=".
                    case '>':
                        if (source[counter + 1] == '=')
                        {
                            counter += 2; DetectLexemeCode(">=", cd_symbol);
                        }
                        else if (source[counter + 1] == '>')
                        {
                            counter += 2; DetectLexemeCode(">>", cd_symbol);
                        }
                        else
                        {
                            counter++; DetectLexemeCode(">", cd_symbol);
                        }
                        return;

                    case '=':
                        if (source[counter + 1] == '=')
                        {
                            counter += 2;
                            DetectLexemeCode("==", cd_symbol);
                        }
                        else if (source[counter + 1] == '>')
                        {
                            counter += 2;
                            DetectLexemeCode("=>", cd_symbol);
                        }
                        else
                        {
                            counter++;
                            DetectLexemeCode("=", cd_symbol);
                        }
                        return;
                    // "+++" lexes as "++" followed by "+", since only one character of lookahead
                    // is checked.
                    case '+':
                        if (source[counter + 1] == '+')
                        {
                            counter += 2; DetectLexemeCode("++", cd_symbol);
                        }
                        else if (source[counter + 1] == '=')
                        {
                            counter += 2;
                            DetectLexemeCode("+=", cd_symbol);
                        }
                        else
                        {
                            counter = counter + 1; DetectLexemeCode("+", cd_symbol);
                        }
                        return;
                    case '(':
                        DetectLexemeCode("(", cd_symbol);
                        ++counter;
                        return;

                    case ')':
                        DetectLexemeCode(")", cd_symbol);
                        ++counter;
                        return;

                    case ',':
                        DetectLexemeCode(",", cd_symbol);
                        ++counter;
                        return;

                    case '|':
                        if (source[counter + 1] == '|')
                        {
                            DetectLexemeCode("||", cd_symbol);
                            counter += 2;
                        }
                        else
                        {
                            DetectLexemeCode("|", cd_symbol); ++counter;
                        }
                        return;
                    case ':':
                        DetectLexemeCode(":", cd_symbol); ++counter;
                        return;

                    case '[':
                        DetectLexemeCode("[", cd_symbol);
                        counter += 1;
                        return;

                    case ']':
                        DetectLexemeCode("]", cd_symbol);
                        counter += 1;
                        return;

                    case ';':
                        DetectLexemeCode(";", cd_symbol);
                        counter += 1;
                        return;

                    case '.':
                        // Three dots make "..."; otherwise a single '.' is taken, so ".." lexes as
                        // two "." terminals.
                        if (counter + 2 < length && source[counter + 1] == '.' && source[counter + 2] == '.')
                        {
                            DetectLexemeCode("...", cd_symbol);
                            counter += 3;
                        }
                        else
                        {
                            DetectLexemeCode(".", cd_symbol);
                            counter += 1;
                        }
                        return;
                    case '-':
                        // Looks back rather than ahead: a '-' right after a '<' that is not part
                        // of "<<" produces "<-" and takes only one character.
                        if (counter > 1 && source[counter - 1] == '<' && source[counter - 2] != '<')
                        {
                            DetectLexemeCode("<-", cd_symbol); ++counter;
                        }
                        else if (source[counter + 1] == '=')
                        {
                            DetectLexemeCode("-=", cd_symbol);
                            counter += 2;
                        }
                        else if (source[counter + 1] == '-')
                        {
                            DetectLexemeCode("--", cd_symbol);
                            counter += 2;
                        }
                        else
                        {
                            DetectLexemeCode("-", cd_symbol);
                            ++counter;
                        }
                        return;
                    // The checks run in order "<-", "<=", "<<", then "<". "<<-" lexes as "<<" and
                    // then "-", because the '-' case's look-back sees a second '<' and declines
                    // "<-".
                    case '<':
                        if (source[counter + 1] == '-')
                        {
                            DetectLexemeCode("<-", cd_symbol);
                            counter += 2;
                        }
                        else if (source[counter + 1] == '=')
                        {
                            DetectLexemeCode("<=", cd_symbol);
                            counter += 2;
                        }
                        else if (source[counter + 1] == '<')
                        {
                            DetectLexemeCode("<<", cd_symbol);
                            counter += 2;
                        }
                        else
                        {
                            DetectLexemeCode("<", cd_symbol);
                            ++counter;
                        }
                        return;

                    case '"':
                        // Content runs to the next '"', newline, NUL or the end of the text, with
                        // no escape processing. The text goes to FStringConsts and the parser sees
                        // only the "<string>" terminal, so "ab" queues ab. The counter++ after the
                        // scan skips the closing quote, or the newline when the literal is
                        // unterminated.
                        counter++; int a = counter;
                        while (counter < length && source[counter] != '\n' && source[counter] != '\0' && source[counter] != '"') counter++;
                        FStringConsts.Add(source.Substring(a, counter - a));
                        counter++;
                        DetectLexemeCode("<string>");
                        return;

                    case '\'':
                        // All characters between the quotes are collected, but only the first is
                        // kept, pushed onto Identifiers as its decimal code: 'A' pushes "65".
                        // lex.param becomes the identifier terminal code, so the parser treats it
                        // as a name; lex.typecode is left as it was.
                        counter++; string s = "";
                        while (counter < length && source[counter] != '\n' && source[counter] != '\0' && source[counter] != '\'') { s += source[counter]; counter++; }
                        counter++;
                        lex.param = cd_identifier;
                        Identifiers.Push(((int)s[0]).ToString());
                        return;

                    case '*':
                        // The lookahead is bounds-checked here, so a '*' at the very end of the
                        // text still yields "*".
                        counter++;
                        if (counter < length)
                        {
                            if (source[counter] == '=')
                            {
                                counter++;
                                DetectLexemeCode("*=", cd_symbol);
                            }
                            else
                            {
                                DetectLexemeCode("*", cd_symbol);
                            }
                        }
                        else
                        {
                            DetectLexemeCode("*", cd_symbol);
                        }
                        return;
                    case '?':
                        // The word after '?' runs to whitespace, a parenthesis, a newline or NUL,
                        // and is kept in s2 together with its '?'. An exact terminal name wins;
                        // otherwise fixed codes are used: "?x" gives 52, and a '?' followed
                        // directly by a separator gives 53. The name is not stored, and
                        // lex.typecode is not set here.
                        counter++;
                        int pos1 = counter;
                        string s2 = "?";
                        while (counter < length && source[counter] != ' ' && source[counter] != '\t' && source[counter] != '(' && source[counter] != ')' && source[counter] != '\n' && source[counter] != '\0') { s2 += source[counter]; counter++; }
                        if (pos1 != counter)
                        {
                            if (terminalCodes.TryGetValue(s2, out int r))
                            {
                                lex.param = r;
                            }
                            else
                            {
                                // s2[1] is the first character after '?': "?*x*" is a global.
                                if (s2[1] == '*' && s2[s2.Length - 1] == '*')
                                    lex.param = 67;
                                else
                                    lex.param = 52;
                            }
                        }
                        else
                            lex.param = 53;
                        return;
                    case '$':
                        // Only "$?" starts a lexeme: "$?name" gives 63, and "$?" right before a
                        // separator gives 59. The name is skipped rather than stored.
                        if (counter + 1 < length && source[counter + 1] == '?')
                        {
                            counter++;
                            counter++;
                            int pos = counter;
                            while (counter < length && source[counter] != ' ' && source[counter] != '\t' && source[counter] != '(' && source[counter] != ')' && source[counter] != '\n' && source[counter] != '\0')
                            {
                                counter++;
                            }

                            if (pos != counter)
                            {
                                lex.param = 63;
                            }
                            else
                            {
                                lex.param = 59;
                            }
                            return;
                        }
                        counter++;
                        break;
                    default:
                        // Reads a word until CheckDivider reports a separator, then records
                        // whether it was "namespace" or "using"; the flag stays set until the next
                        // word, with punctuation in between. The word goes through typedefs before
                        // lookup, so an alias of a keyword lexes as that keyword. Any other word
                        // gets identifier code 2, and its trimmed text is pushed onto Identifiers.
                        string first = "";
                        while (counter < length && CheckDivider(source[counter]))
                        {
                            first += source[counter];
                            counter = counter + 1;
                        }
                        g_Namespace = first == "namespace" || first == "using";
                        first = Translate(first);
                        lex.typecode = cd_keyword;
                        if (terminalCodes.TryGetValue(first, out int i)) lex.param = i;
                        else
                        {
                            lex.param = cd_identifier; Identifiers.Push(first.Trim());
                        }
                        return;
                }
            }
            // Reached only once the text is exhausted: termcnt + 1 is the end-of-input column, and
            // every later call returns it again.
            lex.param = termcnt + 1;
        }

        /// <summary>
        /// Bottom-up syntax analyser
        /// </summary>
        public int Parse()
        {
            // Returns parse_success on accept, parse_error on an error cell, and
            // parse_grammarerror when a reduce names a missing rule. SetTextToParse must have run
            // first, because counter restarts here but source and length are kept.
            counter = 0;
            // line restarts at 1 here, but ParseM keeps counting from where the failed parse
            // stopped.
            line = 1;
            StateStack.Clear();
            StateStack.Push(0);
            // Identifiers left by an earlier parse are dropped, but SymbolStack and FStringConsts
            // are kept.
            Identifiers.Clear();
            // Primes the one-lexeme lookahead that every action decision reads.
            GetLexeme();
            while (true)
            {
                // f is the lookahead's terminal code, looked up at column f - 1 of the current
                // state's row.
                int f = lex.param;
                int back = StateStack.Peek();
                switch (action_table[back][f - 1].code)
                {
                    // Shift
                    case at_shift: XCoder rp = new XCoder();
                        // A shift records the terminal on SymbolStack, pushes the state held in
                        // param, and only then reads the next lexeme.
                        rp.Typecode = cd_term;
                        rp.Code = f;
                        SymbolStack.Push(rp);

                        StateStack.Push(action_table[back][f - 1].param);
                        GetLexeme();
                        break;

                    // Apply productions
                    case at_reduce: DRule x = digital_processor.RuleAtPos(action_table[back][f - 1].param);
                        if (x != null)
                        {
                            int ruleNumber = action_table[back][f-1].param;
                            // The event fires before the rule body is popped, with the lookahead
                            // already lexed.
                            FireRule?.Invoke(ruleNumber);

                            // Pops one state and one symbol per body item. For a rule with Count 3
                            // and states [0, 4, 9, 12], state 0 is uncovered, and the goto entry
                            // for state 0 and the rule's left side is pushed.
                            for (var i = 0; i < x.Count; ++i)
                            {
                                StateStack.Pop(); SymbolStack.Pop();
                            }

                            int back1 = StateStack.Peek();
                            XCoder x2 = new XCoder();
                            // cd_nterm marks a nonterminal, matching DRule Typecode values.
                            x2.Typecode = cd_nterm;
                            x2.Code = x.Left;
                            SymbolStack.Push(x2);

                            // The goto column is the left nonterminal's code minus one.
                            StateStack.Push(goto_table[back1][x2.Code - 1]);
                        }
                        else
                            return parse_grammarerror;
                        break;

                    // success!
                    case at_accept:
                        return parse_success;

                    default:
                        // Any at_error cell, or any code other than 1 to 3, stops the parse where
                        // counter and line stand.
                        return parse_error;
                }
            }
        }

        /// <summary>
        /// Fast parse
        /// </summary>
        public int ParseM()
        {
            // Recovery keeps counter and line and restarts from state 0 at the next '(';
            // SymbolStack is not cleared. Identifiers and strings of the failed form are dropped.
            StateStack.Clear();
            StateStack.Push(0);
            Identifiers.Clear();
            FStringConsts.Clear();
            // Skips to the next '(' and counts newlines so GetLine stays accurate. With no '('
            // left, the text counts as finished and parse_success is returned, which ends the
            // caller's recovery loop.
            while (counter < length && source[counter] != '(')
            {
                if (source[counter] == '\n') ++line;
                ++counter;
            }
            if (counter >= length)
            {
                return parse_success;
            }
            else
            {
                // Lexes that '(' as the first token of the resumed parse.
                GetLexeme();
            }
            while (true)
            {
                int f = lex.param;
                int back = StateStack.Peek();
                // From here the loop matches Parse: the same shift, reduce, goto and accept
                // handling against the same tables.
                switch (action_table[back][f - 1].code)
                {
                    // Shift
                    case at_shift:
                        XCoder rp = new XCoder();
                        rp.Typecode = cd_term;
                        rp.Code = f;
                        SymbolStack.Push(rp);

                        StateStack.Push(action_table[back][f - 1].param);
                        GetLexeme();
                        break;

                    // Apply productions
                    case at_reduce:
                        DRule x = digital_processor.RuleAtPos(action_table[back][f - 1].param);
                        if (x != null)
                        {
                            int ruleNumber = action_table[back][f - 1].param;
                            FireRule?.Invoke(ruleNumber);

                            for (var i = 0; i < x.Count; ++i)
                            {
                                StateStack.Pop(); SymbolStack.Pop();
                            }

                            int back1 = StateStack.Peek();
                            XCoder x2 = new XCoder();
                            x2.Typecode = cd_nterm;
                            x2.Code = x.Left;
                            SymbolStack.Push(x2);

                            StateStack.Push(goto_table[back1][x2.Code - 1]);
                        }
                        else
                            return parse_grammarerror;
                        break;

                    // success!
                    case at_accept: return parse_success;

                    default: return parse_error;
                }
            }
        }
        #endregion

        /// <summary>
        /// Raised once per reduction with the zero-based rule index; handlers resolve it through
        /// RuleAtPos.
        /// </summary>
        public event Action<int> FireRule;

        #region Interactive Grammar
        /// <summary>
        /// Reads bytes up to a zero byte, consumes that zero, and decodes the rest as Windows-1251;
        /// an empty string is a single zero byte.
        /// </summary>
        static string ReadString(BinaryReader r)
        {
            List<byte> bytes = new List<byte>();

            while (r.PeekChar() != 0)
            {
                bytes.Add(r.ReadByte());
            }
            r.ReadByte();

            return Encoding.GetEncoding(1251).GetString(bytes.ToArray());
        }

        /// <summary>
        /// Load typedef aliases from a reflection file
        /// </summary>
        public void LoadReflectorData(string path)
        {
            // The file is a run of alias and type string pairs, read until the end of the stream.
            // They go into typedefs only, so they affect Translate but are never written out
            // again; an alias already known makes Dictionary.Add throw.
            using (BinaryReader f = new BinaryReader(File.OpenRead(path)))
            {
                Console.WriteLine("Loading {0}", path);

                while (f.PeekChar() != -1)
                {
                    string a = ReadString(f);
                    string b = ReadString(f);
                    Console.WriteLine("{0} -> {1}", a, b);
                    typedefs.Add(a, b);
                }
            }
        }
        
        static void WriteString(BinaryWriter f, string s)
        {
            // Each string is written as Windows-1251 bytes followed by one NUL, the format
            // ReadString reads.
            var bytes = Encoding.GetEncoding(1251).GetBytes(s);
            f.Write(bytes);
            f.Write((byte)0);
        }

        /// <summary>
        /// Write typedef aliases registered in this module to a reflection file
        /// </summary>
        public void WriteReflectorData(string s)
        {
            // With no local aliases no file is created, so any file already at that path is left
            // as it was.
            if (localTypedefs.Count > 0)
            {
                using (BinaryWriter f = new BinaryWriter(File.Create(s)))
                {
                    // Key and then value for each entry, the pair order LoadReflectorData reads
                    // back.
                    foreach (var v in localTypedefs)
                    {
                        WriteString(f, v.Key);
                        WriteString(f, v.Value);
                    }
                }
            }
        }
        #endregion

        #region utils
        /// <summary>
        /// Set source text
        /// </summary>
        /// <param name="text"></param>
        public void SetTextToParse(string text)
        {
            // length bounds every scan in GetLexeme and ParseM; line is reset by Parse, not here.
            source = text;
            counter = 0;
            length = text.Length;
        }
        
        /// <summary>
        /// Get current line
        /// </summary>
        /// <returns></returns>
        public int GetLine()
        {
            // Counts the newlines the lexer has consumed, starting from 1 after Parse.
            return line;
        }

        /// <summary>
        /// Get rule by its number
        /// </summary>
        /// <param name="ruleNumber"></param>
        /// <returns></returns>
        internal DRule RuleAtPos(int ruleNumber)
        {
            return digital_processor.RuleAtPos(ruleNumber);
        }

        /// <summary>
        /// Get Id from parser stack
        /// </summary>
        /// <returns></returns>
        public string PopId()
        {
            // Newest first; an empty stack gives an empty string rather than an exception.
            if (Identifiers.Count > 0)
            {
                return Identifiers.Pop();
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Get String from parser stack
        /// </summary>
        public string PopString()
        {
            if (FStringConsts.Count > 0)
            {
                // Oldest first, unlike PopId, so literals come back in source order; null when
                // none remain.
                var x = FStringConsts[0];
                FStringConsts.RemoveAt(0);
                return x;
            }
            return null;
        }
        #endregion

        #region Lexer

        

        /// <summary>
        /// Parser state
        /// </summary>
        private DigitalProcessor digital_processor = new DigitalProcessor();
        /// <summary>
        /// Maps a terminal name to its code 1..termcnt; filled by LoadGrammar and consulted for
        /// every token.
        /// </summary>
        private Dictionary<string, int> terminalCodes = new Dictionary<string, int>();
        /// <summary>
        /// Every alias known to Translate, both local and imported.
        /// </summary>
        private Dictionary<string, string> typedefs = new Dictionary<string, string>();
        private Dictionary<string, string> localTypedefs = new Dictionary<string, string>();
        /// <summary>
        /// Index of the next unread character of source; several lexer cases also peek at counter +
        /// 1.
        /// </summary>
        private int counter = 0;
        private int line = 0;
        private int length = 0;
        /// <summary>
        /// StateStack holds parser states with 0 at the bottom, and SymbolStack holds the grammar
        /// symbols shifted or reduced so far.
        /// </summary>
        private Stack<int> StateStack = new Stack<int>();
        private Stack<XCoder> SymbolStack = new Stack<XCoder>();
        /// <summary>
        /// Names and character-literal codes in the order they were lexed, taken back by PopId.
        /// </summary>
        private Stack<string> Identifiers = new Stack<string>();
        /// <summary>
        /// String literal contents in source order, taken back from the front by PopString.
        /// </summary>
        private readonly List<string> FStringConsts = new List<string>();
        
        #endregion
        

        /// <summary>
        /// The single lookahead lexeme; its param is the terminal code the action table is indexed
        /// with.
        /// </summary>
        Lexeme lex = new Lexeme();
        /// <summary>
        /// Set after the word "namespace" or "using" and cleared at the next word; it switches
        /// CheckDivider to its namespace separator set.
        /// </summary>
        bool g_Namespace = false;
    }
}
