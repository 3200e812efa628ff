/*
 * Turns a free-text search string into a boolean full-text match expression. SplitWord cuts the
 * input into regex matches, ProcessORToken glues separate '||' matches to their neighbours, and
 * PreProcessWord replaces each distinct word with a one-letter symbol, recording the mapping both
 * ways in static dictionaries. The symbolic form is rewritten into '+'/'*' notation and minimised
 * by DoSimplify. GetClauses then splits it into product terms, and each term is expanded back into
 * quoted words, prefix wildcards and NOT operators. All conversion state is static and shared:
 * each Process method clears it first and reads it until it returns, so a symbol mapping holds
 * only for the call that built it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;

namespace elvezo.Database
{
    public static class ExpressionParser
    {
        /// <summary>
        /// Next one-letter symbol to hand out; it restarts at 'a' and is incremented once per new
        /// distinct word, so the first new word gets 'a', the second 'b', and so on.
        /// </summary>
        private static Char _startSymbol = 'a';
        /// <summary>
        /// Distinct words in the order first seen; quoted phrases keep their quotes and negated
        /// words lose their '-'. Its Count is passed to DoSimplify as the number of variables.
        /// </summary>
        private static List<string> _tokens = new List<string>();
        /// <summary>
        /// Maps a word to its symbol; the Process methods never read it directly, only through
        /// PreProcessWord.
        /// </summary>
        private static Dictionary<string, string> _symbolDic = new Dictionary<string, string>();
        /// <summary>
        /// Reverse of _symbolDic, from symbol to word. Lookups use single characters turned into
        /// strings, because the simplified expression is scanned one character at a time.
        /// </summary>
        private static Dictionary<string, string> _wordDic = new Dictionary<string, string>();

        private static string _pattern1 = @"(?>\([a-zA-Z0-9_\.\s\|""]+\))";
        private static string _pattern2 = @"(?>\-""[a-zA-Z0-9_\.\-\s]+"")";
        private static string _pattern3 = @"(?>""[a-zA-Z0-9_\.\-\s]+"")";
        private static string _pattern4 = @"(?>[a-zA-Z0-9_\.\-\(]+[\s]*[\|]+[\s]*[a-zA-Z0-9_\.\-\)]+)";
        private static string _pattern5 = @"(?>[a-zA-Z0-9_\.\-\(\)]+)";

        /// <summary>
        /// Returns every regex match in order and keeps each Index, so ProcessORToken can tell
        /// whether the input had spaces between matches. At each position the alternatives are
        /// tried left to right: a parenthesised group, a negated quoted phrase, a quoted phrase, an
        /// 'x || y' pair, a plain word (letters, digits, _, ., -, parentheses) and finally a bare
        /// run of '|'. Whitespace is never part of a plain word, so spaces separate words; input
        /// with no matching characters yields an empty list.
        /// </summary>
        public static IList<Match> SplitWord(string word)
        {
            List<Match> words = new List<Match>();

            string pattern1 = @"(?>\([a-zA-Z0-9_\p{L}\.\s\|""\-]+\))|(?>\-""[a-zA-Z0-9_\p{L}\.\-\s]+"")|(?>""[a-zA-Z0-9_\p{L}\.\-\s]+"")|(?>[a-zA-Z0-9_\p{L}\.\-\(]+[\s]*[\|]+[\s]*[a-zA-Z0-9_\p{L}\.\-\)]+)|(?>[a-zA-Z0-9_\p{L}\.\-\(\)]+)|(?>[\|]+)";
            string s = word;
            RegexOptions options = RegexOptions.Compiled;
            foreach (Match m2 in Regex.Matches(s, pattern1, options))
            {
                words.Add(m2);
            }
            return words;
        }

        /* ORトークンを前後のトークンと結合する */
        public static IList<string> ProcessORToken(IList<Match> tokens)
        {
            // tmpToken is the token being built and tmpIndex the Index of the match last appended
            // to it. A '||' match is appended to the pending token, and the next match completes
            // it. Example for the matches "x" at 0, || at 4 and "y" at 7: 4 - (0 + 3 - 1) = 2 adds
            // ' ||', then 7 - (4 + 2 - 1) = 2 adds ' "y"', giving the single token "x" || "y".
            List<string> newTokens = new List<string>();
            string tmpToken = "";
            int tmpIndex = 0;
            foreach (Match elm in tokens)
            {
                // An empty pending token takes the current match as is, even when it is '||'; a
                // leading '||' is then joined to the following match by the EndsWith branch.
                if (tmpToken == "")
                {
                    tmpToken = elm.Value;
                    tmpIndex = elm.Index;
                }else if(elm.Value == "||" && tmpToken != "")
                {
                    // A gap of more than one position means at least one character separated the
                    // two matches in the input, so a single space is put back.
                    if(elm.Index - (tmpIndex + tmpToken.Length - 1) > 1)
                    {
                        tmpToken += " ||";
                    }
                    else
                    {
                        tmpToken += "||";
                    }
                    tmpIndex = elm.Index;
                }
                else if (tmpToken.EndsWith("||"))
                {
                    if (elm.Index - (tmpIndex + "||".Length - 1) > 1)
                    {
                        tmpToken = tmpToken + " " + elm.Value;
                    }
                    else
                    {
                        tmpToken += elm.Value;
                    }
                    newTokens.Add(tmpToken);
                    tmpToken = "";
                    tmpIndex = elm.Index;
                }
                else
                {
                    // Adjacent matches with no '||' between them stay separate tokens: the pending
                    // one is emitted and the current one becomes pending.
                    newTokens.Add(tmpToken);
                    tmpToken = elm.Value;
                    tmpIndex = elm.Index;
                }
            }
            // Flushes the last pending token, including a trailing 'x ||' that never got a
            // right-hand side.
            if(tmpToken != "")
            {
                newTokens.Add(tmpToken);
            }
            return newTokens;
        }

        /// <summary>
        /// Builds the match expression as an OR of one group per simplified product term. Each
        /// token is turned into a parenthesised symbolic form, the forms are ANDed, and ' OR '/'
        /// AND ' become ' + '/' * ' for DoSimplify. Terms with at least one positive factor become
        /// groups of juxtaposed words, with the negated words appended as NOT operands. Terms made
        /// only of negations become a NOT against a match on the dummy column.
        /// </summary>
        private static string ProcessWhereClauseForFTSQuery(IList<string> tokens)
        {
            List<string> bn = new List<string>();
            List<string> be = new List<string>();

            // Resets the shared symbol state, so the first word of this query gets 'a' again and
            // symbols from an earlier call cannot leak in.
            _tokens.Clear();
            _symbolDic.Clear();
            _wordDic.Clear();
            _startSymbol = 'a';

            foreach (string token in tokens)
            {
                // s1 keeps the readable text and s2 the symbolic form; each new word also adds a
                // symbol to the shared dictionaries.
                var (s1, s2) = PreProcessWord(token);

                bn.Add("(" + s1 + ")");
                be.Add("(" + s2 + ")");
            }

            string dummy = string.Join(" AND ", bn).Replace(" OR ", " + ").Replace(" AND ", " * ");
            // _tokens.Count is the number of distinct words, that is the number of variables.
            // GetClauses splits the result on ' + ' for terms and ' * ' for factors, and the loops
            // below read negation as a '-' directly before a symbol.
            string simple = DoSimplify(string.Join(" AND ", be).Replace(" OR ", " + ").Replace(" AND ", " * "), _tokens.Count);
            Dictionary<string, List<string>> root = GetClauses(simple);


            List<string> list = new List<string>();

            foreach (KeyValuePair<string, List<string>> pair in root)
            {
                string code = "";
                if (pair.Key == "AND")
                {
                    foreach (var element in pair.Value)
                    {
                        code = "";
                        // Factors are separated by single spaces and wrapped in parentheses. The
                        // character loop relies on every symbol being one character long.
                        string exp = "(" + element.Replace(" * ", " ") + ")";
                        string negated = "";
                        // Each character of exp is a symbol, a '-' before a symbol, or text copied
                        // as is (parentheses and spaces). Quoted phrases are written unchanged;
                        // other words get quotes and a trailing '*' for a prefix match.
                        for (int i = 0; i < exp.Length; i++)
                        {
                            char c = exp[i];
                            // A negated symbol is not written into code; it is collected in
                            // negated and placed after all the positive words of the term.
                            if (c == '-')
                            {
                                i++;
                                char c2 = exp[i];
                                if (_wordDic.ContainsKey(c2.ToString()))
                                {
                                    if (_wordDic[c2.ToString()].StartsWith("\""))
                                    {
                                        negated = negated + " NOT " + _wordDic[c2.ToString()];
                                    }
                                    else
                                    {
                                        negated = negated + " NOT " + "\"" + _wordDic[c2.ToString()] + "\"*";
                                    }
                                }
                                else
                                {
                                    code = code + c;
                                }
                            }
                            else
                            {
                                if (_wordDic.ContainsKey(c.ToString()))
                                {
                                    if (_wordDic[c.ToString()].StartsWith("\""))
                                    {
                                        code = code + (code.Length > 0 ? " " : "") + _wordDic[c.ToString()];
                                    }
                                    else
                                    {
                                        code = code + (code.Length > 0 ? " \"" : "\"") + _wordDic[c.ToString()] + "\"*";
                                    }
                                }
                                else
                                {
                                    code = code + c;
                                }
                            }
                        }
                        // Drops the closing parenthesis copied from exp so the NOT operands land
                        // inside the group. Example: the term 'a * -b' with a = foo and b = bar
                        // becomes '( "foo"*  NOT "bar"*)'.
                        code = code.Substring(0, code.Length - 1) + negated + ")";
                        list.Add(code);
                    }
                }
                else if (pair.Key == "NOT")
                {
                    foreach (var element in pair.Value)
                    {
                        code = "";
                        // Every factor here is negated, so by De Morgan's law '-a * -b' is written
                        // as NOT (a OR b): ' * ' becomes ' OR ' and each '-' is dropped as the
                        // symbol after it is expanded.
                        string exp = element.Replace(" * ", " OR ");
                        for (int i = 0; i < exp.Length; i++)
                        {
                            char c = exp[i];
                            if (c == '-')
                            {
                                i++;
                                char c2 = exp[i];
                                if (_wordDic.ContainsKey(c2.ToString()))
                                {
                                    if (_wordDic[c2.ToString()].StartsWith("\""))
                                    {
                                        code = code + (code.Length > 0 ? " " : "") + _wordDic[c2.ToString()];
                                    }
                                    else
                                    {
                                        code = code + (code.Length > 0 ? " \"" : "\"") + _wordDic[c2.ToString()] + "\"*";
                                    }
                                }
                                else
                                {
                                    code = code + c;
                                }
                            }
                            else
                            {
                                code = code + c;
                            }
                        }
                        // NOT is used as a binary operator, so the group gets a match of "a" on
                        // the dummy column as its left operand. Example: '-a * -b' with a = foo
                        // and b = bar gives '((dummy: "a") NOT ("foo"* OR  "bar"*))'.
                        list.Add("((dummy: \"a\") NOT (" + code + "))");
                    }
                }
            }
            // Groups are ORed, mirroring the ' + ' between terms; if GetClauses returns no terms,
            // the result is an empty string.
            return string.Join(" OR ", list.ToArray());
        }

        /// <summary>
        /// Same pipeline as ProcessWhereClauseForFTSQuery, but every group is limited to the given
        /// column by a 'field:' prefix. In positive terms the negated words are written inline with
        /// NOT where the '-' stood, instead of being moved to the end.
        /// </summary>
        private static string ProcessExtraClauseForFTSQuery(string field, IList<string> tokens)
        {
            List<string> bn = new List<string>();
            List<string> be = new List<string>();

            _tokens.Clear();
            _symbolDic.Clear();
            _wordDic.Clear();
            _startSymbol = 'a';

            foreach (string token in tokens)
            {
                var (s1, s2) = PreProcessWord(token);

                bn.Add("(" + s1 + ")");
                be.Add("(" + s2 + ")");
            }

            string dummy = string.Join(" AND ", bn).Replace(" OR ", " + ").Replace(" AND ", " * ");
            string simple = DoSimplify(string.Join(" AND ", be).Replace(" OR ", " + ").Replace(" AND ", " * "), _tokens.Count);
            Dictionary<string, List<string>> root = GetClauses(simple);


            List<string> list = new List<string>();

            foreach (KeyValuePair<string, List<string>> pair in root)
            {
                string code = "";
                if (pair.Key == "AND")
                {
                    foreach (var element in pair.Value)
                    {
                        code = "";
                        string exp = "(" + element.Replace(" * ", " ") + ")";
                        for (int i = 0; i < exp.Length; i++)
                        {
                            char c = exp[i];
                            if (c == '-')
                            {
                                i++;
                                char c2 = exp[i];
                                if (_wordDic.ContainsKey(c2.ToString()))
                                {
                                    if (_wordDic[c2.ToString()].StartsWith("\""))
                                    {
                                        // The NOT operand stays in place, so 'a * -b' with a = foo
                                        // and b = bar gives 'field:( "foo"*  NOT "bar"*)'.
                                        code = code + " NOT " + _wordDic[c2.ToString()];
                                    }
                                    else
                                    {
                                        code = code + " NOT " + "\"" + _wordDic[c2.ToString()] + "\"*";
                                    }
                                }
                                else
                                {
                                    code = code + c;
                                }
                            }
                            else
                            {
                                if (_wordDic.ContainsKey(c.ToString()))
                                {
                                    if (_wordDic[c.ToString()].StartsWith("\""))
                                    {
                                        code = code + (code.Length > 0 ? " " : "") + _wordDic[c.ToString()];
                                    }
                                    else
                                    {
                                        code = code + (code.Length > 0 ? " \"" : "\"") + _wordDic[c.ToString()] + "\"*";
                                    }
                                }
                                else
                                {
                                    code = code + c;
                                }
                            }
                        }
                        // Nothing is stripped here, because the closing parenthesis copied from
                        // exp already follows the inline NOT operands.
                        list.Add(field + ":" + code);
                    }
                }
                else if (pair.Key == "NOT")
                {
                    foreach (var element in pair.Value)
                    {
                        code = "";
                        string exp = element.Replace(" * ", " OR ");
                        for (int i = 0; i < exp.Length; i++)
                        {
                            char c = exp[i];
                            if (c == '-')
                            {
                                i++;
                                char c2 = exp[i];
                                if (_wordDic.ContainsKey(c2.ToString()))
                                {
                                    if (_wordDic[c2.ToString()].StartsWith("\""))
                                    {
                                        code = code + (code.Length > 0 ? " " : "") + _wordDic[c2.ToString()];
                                    }
                                    else
                                    {
                                        code = code + (code.Length > 0 ? " \"" : "\"") + _wordDic[c2.ToString()] + "\"*";
                                    }
                                }
                                else
                                {
                                    code = code + c;
                                }
                            }
                            else
                            {
                                code = code + c;
                            }
                        }
                        // The column filter sits inside the NOT, so the excluded words are matched
                        // only in field, while the left operand still matches the dummy column.
                        list.Add("((dummy: \"a\") NOT (" + field + ":" + code + "))");
                    }
                }
            }
            return string.Join(" OR ", list.ToArray());
        }


        /// <summary>
        /// Splits a sum-of-products string into terms on ' + ' and checks each term's factors on '
        /// * '. A term whose every factor starts with '-' goes under "NOT", any other term under
        /// "AND". Keys are added only when a term needs them, so the result holds one key, both
        /// keys, or none for an empty expression. Example: 'a * -b + -c' gives AND: ['a * -b'] and
        /// NOT: ['-c'].
        /// </summary>
        private static Dictionary<string, List<string>> GetClauses(string expression)
        {
            Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();
            string[] arr1 = expression.Split(" + ", StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in arr1)
            {
                string[] arr2 = s.Split(" * ", StringSplitOptions.RemoveEmptyEntries);

                int counter = 0;
                foreach (string s2 in arr2)
                {
                    if (s2.StartsWith("-"))
                        counter++;
                }
                if (counter == arr2.Length)
                {
                    if (!dic.ContainsKey("NOT"))
                    {
                        dic.Add("NOT", new List<string>());
                    }
                    dic["NOT"].Add(s);
                }
                else
                {
                    if (!dic.ContainsKey("AND"))
                    {
                        dic.Add("AND", new List<string>());
                    }
                    dic["AND"].Add(s);
                }

            }

            return dic;

        }

        /// <summary>
        /// Runs the expression through ExpressionEx and its table, replaces the table's input
        /// states with the minimised states from QuineMcCluskeyAlgorithm, sets every output to
        /// true, and reads the equation back with BooleanAlgebra. These steps must run in this
        /// order.
        /// </summary>
        private static string DoSimplify(string expression, int count)
        {
            ExpressionEx exp = new ExpressionEx(new Parser(expression));
            TruthTable table = exp.getTable().convert();
            List<List<LogicState>> states = QuineMcCluskeyAlgorithm.MinimizeTruthTable(table);
            table.SetInputStates(states);
            table.SetOutputStatesToTrue();
            string result = BooleanAlgebra.TruthTableToEquation(table);

       
            return result;
        }

        /// <summary>
        /// Returns a pair for one token: the first item keeps the words and the second replaces
        /// each word with its symbol. A word seen before reuses its symbol, so repeated words
        /// become the same variable. The checks run in order: a quoted phrase is matched before
        /// '||', and parentheses are peeled off one side at a time before the rest is split on
        /// spaces.
        /// </summary>
        private static (string, string) PreProcessWord(string word)
        {
            if (word.StartsWith("\"") && word.EndsWith("\""))
            {
                //固定キーワード
                if (!_tokens.Contains(word))
                {
                    _tokens.Add(word);
                    _symbolDic.Add(word, _startSymbol.ToString());
                    _wordDic.Add(_startSymbol.ToString(), word);
                    _startSymbol++;
                }
                return (word, _symbolDic[word]);
            }
            else if (word.StartsWith("-\"") && word.EndsWith("\""))
            {
                // The '-' is dropped before registering, so "x" and -"x" share one symbol and
                // differ only by the '-' in the symbolic form.
                string w2 = word.Substring(1);
                if (!_tokens.Contains(w2))
                {
                    _tokens.Add(w2);
                    _symbolDic.Add(w2, _startSymbol.ToString());
                    _wordDic.Add(_startSymbol.ToString(), w2);
                    _startSymbol++;
                }
                return (word, "-" + _symbolDic[w2]);
            }
            else if(word.Contains("||"))
            {
                // Each side of '||' is trimmed and processed recursively, and the results are
                // joined with ' OR '; empty sides, as in 'x ||', are skipped.
                string[] words = word.Split("||");
                string s1 = "";
                string s2 = "";

                foreach (string word2 in words)
                {
                    if (word2.Trim() == "")
                    {
                        continue;
                    }

                    var (s3, s4) = PreProcessWord(word2.Trim());
                    

                    if(s1 == "")
                    {
                        s1 = s3;
                    }
                    else
                    {
                        s1 = s1 + " OR " + s3;
                    }

                    if (s2 == "")
                    {
                        s2 = s4;
                    }
                    else
                    {
                        s2 = s2 + " OR " + s4;
                    }
                }
                return (s1, s2);
            }
            else if (word.StartsWith("(") && word.EndsWith(")"))
            {
                // For '(x)', both results get the parentheses back around the recursively
                // processed inside.
                var (s1, s2) = PreProcessWord(word.Substring(1, word.Length - 2));
                return ("(" + s1 + ")", "(" + s2 + ")");
            }
            else if (word.StartsWith("("))
            {
                var (s1, s2) = PreProcessWord(word.Substring(1));
                return ("(" + s1, "(" + s2);
            }
            else if (word.EndsWith(")"))
            {
                var (s1, s2) = PreProcessWord(word.Substring(0, word.Length - 1));
                return (s1 + ")", s2 + ")");
            }
            else
            {
                List<string> s1 = new List<string>();
                List<string> s2 = new List<string>();

                // Space-separated words inside one token are ANDed. AND and OR written as words
                // are not registered, and their symbolic form is the word itself.
                string[] words = word.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                foreach (string w in words)
                {
                    if(w.StartsWith("-"))
                    {
                        // A leading '-' marks a negated word: the rest is registered and its
                        // symbol is written with '-'. For example, '-bar' gives ('-bar', '-b')
                        // when bar is the second new word.
                        string w2 = w.Substring(1).Trim();
                        if (!_tokens.Contains(w2))
                        {
                            _tokens.Add(w2);
                            _symbolDic.Add(w2, _startSymbol.ToString());
                            _wordDic.Add(_startSymbol.ToString(), w2);
                            _startSymbol++;
                        }
                        s1.Add(w);
                        s2.Add("-" + _symbolDic[w2]);
                    }
                    else
                    {
                        string w2 = w.Trim();
                        if(w2 != "AND" && w2 != "OR" &&  !_tokens.Contains(w2))
                        {
                            _tokens.Add(w2);
                            _symbolDic.Add(w2, _startSymbol.ToString());
                            _wordDic.Add(_startSymbol.ToString(), w2);
                            _startSymbol++;
                        }
                        s1.Add(w2);
                        if (_symbolDic.ContainsKey(w2))
                        {
                            s2.Add(_symbolDic[w2]);
                        }
                        else
                        {
                            s2.Add(w);
                        }
                    }
                }

                // Example with fresh state: 'foo bar' gives ('foo AND bar', 'a AND b').
                return ((string.Join(" AND ", s1)), (string.Join(" AND ", s2)));
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input; otherwise it runs SplitWord,
        /// ProcessORToken and the where-clause conversion, in that order.
        /// </summary>
        public static string CreateWhereClauseForFTSQuery(string word)
        {
            if (word == null || word.Length == 0)
            {
                return "";
            }

            _tokens.Clear();
            return ProcessWhereClauseForFTSQuery(ProcessORToken(SplitWord(word)));
        }

        /// <summary>
        /// Produces the same result as CreateWhereClauseForFTSQuery for the same input.
        /// </summary>
        public static string CreateWhereClauseForThesaurus(string word)
        {
            if (word == null || word.Length == 0)
            {
                return "";
            }

            _tokens.Clear();
            return ProcessWhereClauseForFTSQuery(ProcessORToken(SplitWord(word)));
        }

        /// <summary>
        /// Same front end as CreateWhereClauseForFTSQuery, but every generated group is limited to
        /// the column named by field, which is inserted as given.
        /// </summary>
        public static string CreateExtraClauseForFTSQuery(string field, string word)
        {
            if (word == null || word.Length == 0)
            {
                return "";
            }

            _tokens.Clear();
            IList<string> wordTokens = ProcessORToken(SplitWord(word));
            return ProcessExtraClauseForFTSQuery(field, wordTokens);
        }
    }
}
