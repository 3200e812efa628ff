/*
 * Turns a user's search text into a full-text query string for one column key. The text is
 * tokenized, and each distinct word or quoted phrase gets a one-letter symbol. AND and OR become *
 * and +, so MathNet.Symbolics can expand the boolean expression into a sum of products. Each
 * product becomes one clause: negated words (leading '-') become NOT terms, and a product made
 * only of negated words becomes a NOT over an OR of them. The clauses are then joined with OR or
 * AND. The symbol tables are static fields shared by every call and rebuilt on each call.
 */
using System;
using System.Collections.Generic;
using MathNet.Symbolics;

namespace elvezo.Database;

public class SymbolicsParser
{
    public static void Test()
    {
        SymbolicExpression.Parse("a*(((b+c))*d)").Expand();
    }


    /// <summary>
    /// Symbol state: _startSymbol is the next letter to hand out, and _tokens lists the distinct
    /// words seen so far. The two dictionaries map word to symbol and back, for example "cat" to
    /// "a" and "a" to "cat".
    /// </summary>
    private static char _startSymbol = 'a';
    private static List<string> _tokens = new List<string>();
    private static Dictionary<string,string> _symbolDic = new (); // word,symbol
    private static Dictionary<string,string> _wordDic = new (); // symbol,word

    public static string CreateWhereClauseForFTSQuery(string key, string word, bool isOr=false)
    {
        // A null or empty word returns an empty clause without touching the shared symbol state.
        if (word == null || word.Length == 0)
        {
            return "";
        }
        return ProcessWhereClauseForFTSQuery(key, word, isOr);
    }
    private static string ProcessWhereClauseForFTSQuery(string key, string token, bool isOr=false)
    {
        List<string> symbolString = new List<string>();
        // Resetting here and restarting at 'a' keeps symbols from an earlier call out of this one.
        _tokens.Clear();
        _symbolDic.Clear();
        _wordDic.Clear();
        _startSymbol = 'a';
        (string symbol, string symbolicWord) = PreProcessWord(token);
        
        symbolString.Add("(" + symbolicWord + ")");
        
        string exp2 = String.Join(" AND ", symbolString);
        // Example: "(cat||dog) -mouse" gives the symbolicWord "(a OR b) AND c". Here that becomes
        // "((a + b) * c)", which Expand turns into the products a*c and b*c.
        var  expandedMatchPhrase= DoSimplify(exp2.Replace(" OR " , " + ").Replace(" AND ", " * "), _tokens.Count);
        var resultStatementClauses = GetClauses(expandedMatchPhrase);
        List<string> resultStatementList = new List<string>();
        foreach (var resultStatementClause in resultStatementClauses)
        {
            if (resultStatementClause.Key == "AND")
            {
                foreach (var resultStatement in resultStatementClause.Value)
                {
                    var resultStatementForClause = "";
                    // Within an AND product the factors end up separated by spaces, which
                    // full-text syntax reads as an implicit AND. For a*c above, with c standing
                    // for "-mouse", the loop builds (key: "cat"*  NOT key:"mouse"*).
                    var resultStatementReplaced = "(" + resultStatement.Replace("*", " ") + ")";
                    for (int i = 0; i < resultStatementReplaced.Length; i++)
                    {
                        var c = resultStatementReplaced[i];
                        if (_wordDic.ContainsKey(c.ToString()))
                        {
                            var realName = _wordDic[c.ToString()];
                            if (realName.StartsWith("-"))
                            {
                                realName = realName.Substring(1);
                                if (realName.StartsWith("\""))
                                {
                                    resultStatementForClause += " NOT " + key + ":" + realName;
                                }
                                else
                                {
                                    resultStatementForClause += " NOT " + key + ":\"" + realName + "\"*";
                                }

                                continue;
                            }

                            // Quoted phrases are emitted as written, for an exact phrase match.
                            // Plain words get quotes and a trailing *, so they match as a prefix.
                            if (realName.StartsWith("\""))
                            {
                                resultStatementForClause += key + ":" + (resultStatementForClause.Length > 0 ? " " : "") + realName;
                            }
                            else
                            {
                                resultStatementForClause += key + ":" + (resultStatementForClause.Length > 0 ? " \"" : "\"") + realName + "\"*";
                            }
                        }
                        else
                        {
                            resultStatementForClause += c;
                        }
                    }
                    resultStatementList.Add(resultStatementForClause);
                }
            }
            else if (resultStatementClause.Key == "NOT")
            {
                foreach (var resultStatement in resultStatementClause.Value)
                {
                    var resultStatementForClause = "";
                    // A product of negated words only, NOT a AND NOT b, is written as NOT (a OR
                    // b): each * becomes OR and each word loses its '-'. For "-cat -dog" this
                    // builds key:"cat"* OR key: "dog"*.
                    var resultStatementReplaced = resultStatement.Replace("*", " OR ");
                    for (int i = 0; i < resultStatementReplaced.Length; i++)
                    {
                        var c = resultStatementReplaced[i];
                        if (_wordDic.ContainsKey(c.ToString()))
                        {
                            var realName = _wordDic[c.ToString()].Substring(1);
                            
                            if (realName.StartsWith("\""))
                            {
                                resultStatementForClause += key + ":" + (resultStatementForClause.Length > 0 ? " " : "") + realName;
                            }
                            else
                            {
                                resultStatementForClause += key + ":" + (resultStatementForClause.Length > 0 ? " \"" : "\"") + realName + "\"*";
                            }
                        }
                        else
                        {
                            resultStatementForClause += c;
                        }
                    }

                    // Full-text NOT is a binary operator, so the fixed (dummy: "a") term supplies
                    // its left operand.
                    resultStatementList.Add("((dummy: \"a\") NOT (" + resultStatementForClause +"))");
                }
            }
        }

        return isOr? String.Join(" OR ", resultStatementList.ToArray()): String.Join(" AND ", resultStatementList.ToArray());
    }

    private static string DoSimplify(string expression, int count )
    {
        return SymbolicExpression.Parse(expression).Expand().ToString();
    }

    /// <summary>
    /// Splits the expanded sum into products and counts the negated factors in each. A product goes
    /// under NOT only when every factor is negated; otherwise it goes under AND.
    /// </summary>
    private static Dictionary<string, List<string>> GetClauses(string expression)
    {
        Dictionary<string, List<string>> dict = new();
        var parts = expression.Split("+", StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var part1 = DropPowersAndCoefficients(part.Trim());
            var tokens = part1.Split("*", StringSplitOptions.RemoveEmptyEntries);
            int c = 0;
            foreach (var token in tokens)
            {
                var token1 = token.Trim();
                if (_wordDic[token1].StartsWith("-"))
                {
                    c += 1;
                }
            }

            if (c == tokens.Length)
            {
                if (!dict.ContainsKey("NOT"))
                {
                    dict.Add("NOT", new List<string>());
                }
                dict["NOT"].Add(part1);
            }
            else
            {
                if (!dict.ContainsKey("AND"))
                {
                    dict.Add("AND", new List<string>());
                }
                dict["AND"].Add(part1);
            }
        }

        return dict;
    }

    /// <summary>
    /// Expand writes a repeated factor as a power and a repeated product with a coefficient, for
    /// example a^2*b or 2*a*b. Cutting each factor at '^' and dropping integer factors turns both
    /// back into a*b.
    /// </summary>
    private static string DropPowersAndCoefficients(string product)
    {
        var factors = new List<string>();
        foreach (var factor in product.Split("*", StringSplitOptions.RemoveEmptyEntries))
        {
            var f = factor.Trim();
            var caret = f.IndexOf('^');
            if (caret >= 0)
            {
                f = f.Substring(0, caret);
            }
            if (!int.TryParse(f, out _))
            {
                factors.Add(f);
            }
        }
        return String.Join("*", factors);
    }
    private static string RemoveSpace(string word)
    {
        var resultWord = "";    
        // Splitting on || with empty parts removed, then trimming each part, turns "cat || dog"
        // into "cat||dog". The later split on spaces then keeps the alternatives in one token.
        var subWords = word.Split("||", StringSplitOptions.RemoveEmptyEntries);
        foreach (var subWord in subWords)
        {
            if (resultWord.Length == 0)
            {
                resultWord = subWord.Trim();
            }
            else
            {
                resultWord = resultWord + "||" + subWord.Trim();
            }
        }

        return resultWord;
    }

    /// <summary>
    /// Returns the text twice: with its words kept (symbol) and with each word replaced by its
    /// letter (symbolicWord). A repeated word reuses its first letter, so "cat cat" gives "a AND
    /// a", which Expand turns into a^2.
    /// </summary>
    private static (string symbol, string symbolicWord) PreProcessWord(string word)
    {
        var symbolWords = new List<String>();
        var words = new List<String>();
        word = RemoveSpace(word);
        var tokens = word.Split(" ", StringSplitOptions.RemoveEmptyEntries);
        foreach (var token  in tokens)
        {
            if (token.StartsWith("\"") && token.EndsWith("\""))
            {
                if (!_tokens.Contains(token))
                {
                    _tokens.Add(token);
                    _symbolDic.Add(token, _startSymbol.ToString());
                    _wordDic.Add(_startSymbol.ToString(), token);
                    _startSymbol += (char)1;
                }
                symbolWords.Add(token);
                words.Add(_symbolDic[token]);
            }
            else if (token.Contains("||"))
            {
                // The || check runs before the parenthesis checks, so "(cat||dog)" is split into
                // "(cat" and "dog)". Each part brings its own bracket back through the recursive
                // call.
                var subWords = token.Split("||");
                var sw = "";
                var ow = "";
                foreach (var subToken in subWords)
                {
                    (string symbolWord, string order) = PreProcessWord( subToken);
                    if (sw == "")
                    {
                        sw = symbolWord;
                    }
                    else
                    {
                        sw = sw +" OR " + symbolWord;
                    }
                    
                    if (ow == "")
                    {
                        ow = order;
                    }
                    else
                    {
                        ow = ow +" OR " + order;
                    }
                }
                
                symbolWords.Add(sw);
                words.Add(ow);
            }
            else if (token.StartsWith("(") && token.EndsWith(")"))
            {
                (string symbolWord, string order) = PreProcessWord( token.Substring(1, token.Length -2));
                symbolWords.Add("("+ symbolWord +")");
                words.Add("("+ order +")");
            }
            else if (token.StartsWith("("))
            {
                (string symbolWord, string order) = PreProcessWord( token.Substring(1));
                symbolWords.Add("("+ symbolWord);
                words.Add("("+ order);
            }
            else if (token.EndsWith(")"))
            {
                (string symbolWord, string order) = PreProcessWord( token.Substring(0, token.Length -1));
                symbolWords.Add(symbolWord +")");
                words.Add(order + ")");
            }
            else
            {
                var t = token.Trim();
                // Bare AND and OR get no symbol and stay as words, to be merged by the
                // replacements at the end.
                if (t != "AND" && t!= "OR")
                {
                    if (!_tokens.Contains(t))
                    {
                        _tokens.Add(t);
                        _symbolDic.Add(t, _startSymbol.ToString());
                        _wordDic.Add(_startSymbol.ToString(), t);
                        _startSymbol += (char)1;
                    }
                }
                
                symbolWords.Add(t);
                if (_symbolDic.ContainsKey(t))
                {
                    words.Add(_symbolDic[t]);
                }
                else
                {
                    words.Add(t);
                }
            }
        }
        
        // Every token is joined with " AND ", so an explicit operator shows up as " AND OR AND "
        // or " AND AND AND ". For example, "cat OR dog" first gives "a AND OR AND b", and the
        // replacement collapses it to "a OR b".
        return (symbol: String.Join(" AND ", symbolWords).Replace(" AND OR AND ", " OR ").Replace(" AND AND AND ", " AND "),
            symbolicWord: String.Join(" AND ", words).Replace(" AND OR AND ", " OR ").Replace(" AND AND AND ", " AND "));
    }
}
