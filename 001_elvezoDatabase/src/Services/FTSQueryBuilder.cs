/*
 * Builds SQLite FTS5 MATCH expressions from user search strings and field names, and builds SQL
 * LIKE conditions for searches made only of exclusions. The builder keeps one string, sqlString.
 * CreateWhereClause, CreateWhereClause2 and the AddSearchParam overloads write or extend it, and
 * GetSearchParams returns it, so an instance carries state from one call to the next. Raw input
 * first passes through the removeIllegalCharacter cleaners and removeMissingQuotes, is split into
 * tokens by RebuildTerms or a regex, and each token is quoted by CheckFTS5String or prefixed with
 * a field name before being joined with AND, OR and NOT. AddSearchParamForNotQuery stands apart:
 * it returns its LIKE text instead of storing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace elvezo.Database.Services
{
    internal class FTSQueryBuilder
    {
        /// <summary>
        /// Accumulated query text shared by the builder methods. Empty means no clause yet:
        /// GetSearchParams then returns "", and the AddSearchParam overloads use it to decide
        /// whether to join with an operator.
        /// </summary>
        string sqlString = "";
        /// <summary>
        /// Set to true only by the four-argument AddSearchParam, once it gets past its empty-input
        /// return; nothing here resets it.
        /// </summary>
        public bool hasParameter = false;

        /// <summary>
        /// Returns "" when nothing has been built, otherwise the trimmed text inside one pair of
        /// parentheses, ready to splice into a larger expression.
        /// </summary>
        public string GetSearchParams()
        {
            if (sqlString.Length > 0)
                return "(" + sqlString.Trim() + ")";

            return "";
        }

        // 英数字のみのキーワードはそのままの文字列、そうでない場合はダブルクォートで囲むように処理する
        public string CheckFTS5String(string word)
        {
            // A token already wrapped in double quotes is returned untouched, so a phrase is not
            // quoted twice.
            if (word.StartsWith("\"") && word.EndsWith("\"")) return word;
            // AND, OR and NOT in any letter case are FTS5 operators, so as search words they are
            // quoted to be matched as text; e.g. or becomes "or".
            if (word.ToUpper() == "AND" || word.ToUpper() == "OR" || word.ToUpper() == "NOT")
                return "\"" + word + "\"";
            // An unquoted space would split the token into separate FTS5 terms, so the whole token
            // is kept as one phrase.
            if (word.Contains(" "))
                return "\"" + word + "\"";

            bool isAlpNum = true;
            foreach (var cs in word.ToCharArray())
            {
                // Bare characters allowed are ASCII A–Z, a–z, 0–9, underscore (95) and code 26.
                // Any other character, such as a hyphen or a non-ASCII letter, quotes the whole
                // token, so rock-n becomes "rock-n".
                if (((cs == 95 || cs == 26 || (cs >= 65 && cs <= 90) || (cs >= 97 && cs <= 122) || (cs >= 48 && cs <= 57)) == false))
                {
                    isAlpNum = false;
                    break;
                }
            }

            if (isAlpNum == true)
                return word;

            return "\"" + word + "\"";
        }

        /// <summary>
        /// Rebuilds sqlString from scratch using the search text of the first pair only; every
        /// pair's Key is used as a column that is searched with that same expression. Returns ""
        /// and leaves sqlString alone when the list is empty or the first value is empty. Positive
        /// terms become prefix searches joined with AND, and "-word" terms are gathered into one
        /// NOT group.
        /// </summary>
        public string CreateWhereClause2(List<KeyValuePair<string, string>> searchFieldValuePairs)
        {
            if (searchFieldValuePairs.Count == 0 || string.IsNullOrEmpty(searchFieldValuePairs[0].Value))
            {
                return "";
            }
            var _keyword = searchFieldValuePairs[0].Value;
            // " OR " becomes "|" so that alternatives stay inside one regex match, and " AND "
            // becomes a space because adjacent terms are ANDed anyway; e.g. rain OR wind AND car
            // becomes rain|wind car.
            _keyword = _keyword.Replace(" OR ", "|").Replace(" AND ", " ").Replace("||", "|");
            var keywords = new List<string>();
            // Alternatives are tried in order: a negated quoted phrase, a quoted phrase, a negated
            // word, a word that may contain "|", then a plain word. \p{L} admits letters of any
            // script. The empty matches this pattern yields between tokens are dropped below.
            var regstr = "(\\-\"[a-zA-Z0-9\\-\\p{L}\\s]*\")|(\"[a-zA-Z0-9\\-\\p{L}\\s]*\")|(\\-[a-zA-Z0-9\\-\\p{L}]*)|([a-zA-Z0-9\\-\\p{L}\\|]*)|([a-zA-Z0-9\\-\\p{L}]*)";

            var matches = Regex.Matches(_keyword, regstr, RegexOptions.IgnoreCase);

            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    if (match.Success)
                    {
                        if (string.IsNullOrEmpty(match.Value) == false && string.IsNullOrWhiteSpace(match.Value) == false)
                            keywords.Add(match.Value);
                    }
                }
            }

            var searchWords = new List<string>();
            var notWords = new List<string>();

            foreach (var keyword in keywords)
            {
                var key = keyword.Trim();
                // A "-" prefix marks an excluded term, which becomes a prefix search; e.g. -car
                // gives car*.
                if (key.StartsWith("-"))
                {
                    key = key.Substring(1);
                    key = CheckFTS5String(key);
                    // A bare "-" leaves an empty key, which CheckFTS5String returns unchanged, so
                    // it is skipped here.
                    if (key.Length > 0)
                        notWords.Add(key + "*");
                }
                else if (key.StartsWith("\""))
                {
                    // Quoted phrases get no trailing "*", so they match exactly rather than as a
                    // prefix.
                    key = CheckFTS5String(key);
                    searchWords.Add("(" + key + ")");
                }
                else if (key.Contains("|"))
                {
                    // Every alternative in an OR group gets its own "*": rain|wind becomes (rain*
                    // OR wind*).
                    key = key.Replace(" ", "");
                    key = key.Replace("||", "|");
                    var orSearchWords = new List<string>();
                    foreach (var word in key.Split('|', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var w = CheckFTS5String(word);
                        orSearchWords.Add(w);
                    }
                    if (orSearchWords.Count > 0)
                    {
                        searchWords.Add("(" + string.Join("* OR ", orSearchWords) + "*)");
                    }
                }
                else
                {
                    // A plain word becomes a prefix search: rain becomes (rain*).
                    key = CheckFTS5String(key);
                    searchWords.Add("(" + key + "*)");
                }
            }

            if (searchWords.Count > 0)
            {
                // With fields description and filename and input rain -car, search is (rain*) NOT
                // (car*), and sqlString becomes (description: ((rain*) NOT (car*))) OR (filename:
                // ((rain*) NOT (car*))).
                var search = string.Join(" AND ", searchWords);
                if (notWords.Count > 0)
                {
                    search += " NOT (" + string.Join(" OR ", notWords) + ")";
                }

                var textFields = new List<string>();

                foreach (var _pair in searchFieldValuePairs)
                {
                    textFields.Add("(" + _pair.Key + ": (" + search + "))");
                }

                sqlString = string.Join(" OR ", textFields);
            }
            else
            {
                var notPart = "";
                if (notWords.Count > 0)
                {
                    notPart += "(" + string.Join(" OR ", notWords) + ")";
                }

                var textFields = new List<string>();

                foreach (var _pair in searchFieldValuePairs)
                {
                    textFields.Add("(" + _pair.Key + ": (" + notPart + "))");
                }

                // With only excluded terms there is nothing for NOT to follow. FTS5 NOT is a
                // binary operator, so a fixed term on the dummy column is placed on its left, with
                // the per-column exclusions on its right.
                sqlString = "(dummy: \"a\") NOT (" + string.Join(" OR ", textFields) + ")";
            }

            return sqlString;
        }

        /// <summary>
        /// With one pair, builds a clause for that field. With several pairs, every field is
        /// searched with the first pair's value. Building each column's terms is delegated to
        /// SymbolicsParser.CreateWhereClauseForFTSQuery. An empty list leaves sqlString unchanged
        /// and returns it.
        /// </summary>
        public string CreateWhereClause(List<KeyValuePair<string, string>> searchFieldValuePairs)
        {
            var FTSTerms = new List<string>();

            // On this path the new text is appended to whatever sqlString already holds rather
            // than assigned.
            if (searchFieldValuePairs.Count == 1)
            {
                foreach (var pair in searchFieldValuePairs)
                {
                    var key = pair.Key;
                    var value = pair.Value.Trim();
                    if (string.IsNullOrEmpty(value) == false)
                    {
                        // Turns brackets, commas and ampersands into spaces, balances quotes and
                        // clears stray minus signs before the value is parsed.
                        value = removeIllegalCharacter(value);
                        string clause;
                        // A folder or path value containing a slash or backslash is searched as
                        // one quoted prefix phrase, so separators are not read as term breaks;
                        // e.g. folder sfx/rain gives folder: "sfx/rain"*.
                        if ((key == "folder" || key == "path") && (value.Contains("/") || value.Contains("\\")))
                        {
                            clause = key + ": \"" + value + "\"*";
                        }
                        else
                        {
                            // The third argument tells the parser the value uses OR, written
                            // either as "||" or as " OR ".
                            clause = SymbolicsParser.CreateWhereClauseForFTSQuery(key, value, value.Contains("||") || value.Contains(" OR "));
                        }

                        FTSTerms.Add(string.Format("({0})", clause));
                    }
                }

                sqlString += string.Join(" OR ", FTSTerms);
            }
            else if (searchFieldValuePairs.Count > 1)
            {
                var tmpValue = searchFieldValuePairs[0].Value;
                // This cleaner also strips parentheses, so the value can be split on spaces with
                // no grouping left.
                tmpValue = removeIllegalCharacter2(tmpValue);
                if (string.IsNullOrEmpty(tmpValue) == false)
                {
                    var isOrSearch = tmpValue.Contains("||");

                    var pretermlist = tmpValue.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    // Positive words are rejoined with "||"; e.g. rain wind -car gives value
                    // rain||wind and noterms ["-car"].
                    var value = string.Join("||", pretermlist.Where(x => x.StartsWith("-") == false).ToList());

                    var noterms = pretermlist.Where(x => x.StartsWith("-")).ToList();

                    var tmpList = new List<string>();
                    var notList = new List<string>();

                    foreach (var pair in searchFieldValuePairs)
                    {
                        var Partlist = new List<string>();
                        var key = pair.Key;
                        var partStr = SymbolicsParser.CreateWhereClauseForFTSQuery(key, value, isOrSearch);
                        Partlist.Add("(" + partStr + ")");
                        if (Partlist.Count > 0)
                        {
                            tmpList.Add("(" + string.Join(" ", Partlist) + ")");
                        }

                        Partlist.Clear();

                        foreach (var _not in noterms)
                        {
                            // Each excluded word loses its "-" and becomes a column-scoped quoted
                            // prefix exclusion; e.g. -car on key description gives NOT
                            // description: "car"*.
                            Partlist.Add("NOT " + key + ": " + "\"" + _not.Substring(1) + "\"" + "*");
                        }

                        if (Partlist.Count > 0)
                        {
                            notList.Add(string.Join(" ", Partlist));
                        }

                    }
                    var _positive = "";
                    if (tmpList.Count > 0)
                    {
                        _positive = "(" + String.Join(" OR ", tmpList.ToArray()) + ")";
                    }
                    var _negative = "";
                    // notList holds one entry per field that has exclusions. The negative group is
                    // built only when there are two or more entries, and it is headed by the fixed
                    // dummy term so the NOT clauses have a left operand.
                    if (notList.Count > 1)
                    {
                        _negative = "(dummy: \"a\" " + String.Join(" ", notList) + ")";
                    }
                    // Uses AND when both parts exist, otherwise whichever part exists; if neither
                    // exists, sqlString keeps its prior value.
                    if (_positive.Length > 0 && _negative.Length > 0)
                    {
                        sqlString = "(" + _positive + " AND " + _negative + ")";
                    }
                    else if (_positive.Length > 0)
                    {
                        sqlString = "(" + _positive + ")";
                    }
                    else if (_negative.Length > 0)
                    {
                        sqlString = "(" + _negative + ")";
                    }
                }
            }

            return sqlString;
        }

        /// <summary>
        /// Removes double quotes that cannot pair up. A quote with a non-whitespace character on
        /// each side, as in ab"c, is deleted and not counted. If exactly one counted quote remains,
        /// the first quote in the string is deleted, so "heavy rain becomes heavy rain. For any
        /// other odd count the last quote is deleted and the method recurses until the count is
        /// even.
        /// </summary>
        public string removeMissingQuotes(string data)
        {
            string retstr = data;
            int count = 0;
            int pos = retstr.IndexOf("\"");
            while (pos >= 0)
            {
                count += 1;
                // Quotes at the start or end of the string, or next to whitespace, are kept as
                // candidate phrase delimiters.
                if (pos > 0 && pos < retstr.Length - 1)
                {
                    var stri = retstr.Substring(pos - 1, 1).Trim();
                    var stru = retstr.Substring(pos + 1, 1).Trim();
                    if ((stri != "") && (stru != ""))
                    {
                        retstr = retstr.Substring(0, pos) + retstr.Substring(pos + 1);
                        count -= 1;
                    }
                }
                pos = retstr.IndexOf("\"", pos + 1);	//現在位置以降の"を検索
            }
            if (count == 1)
            {
                pos = retstr.IndexOf("\"");
                retstr = retstr.Substring(0, pos) + retstr.Substring(pos + 1);	// remove "
            }
            else if ((count > 0) && (count % 2 != 0))
            {	// nested
                pos = retstr.LastIndexOf("\"");
                retstr = retstr.Substring(0, pos) + retstr.Substring(pos + 1);
                retstr = removeMissingQuotes(retstr);
            }

            return retstr;
        }

        /// <summary>
        /// Prepares a value for the single-field path. ")AND(", commas, square brackets and
        /// ampersands become spaces, and quotes are balanced. Then each '-' becomes a space unless
        /// whitespace or the start of the string comes before it and a non-space character follows
        /// it, which is the form of an exclusion prefix.
        /// </summary>
        public string removeIllegalCharacter(string data)
        {

            var retstr = data.Replace(")AND(", " ").Replace(",", " ").Replace("[", " ").Replace("]", " ").Replace("&", " ");

            retstr = removeMissingQuotes(retstr);		// remove "

            int pos = retstr.IndexOf('-');	// check minus term
            while (pos >= 0)
            {
                string stri = "";
                if (pos > 0)
                    stri = retstr.Substring(pos - 1, 1).Trim();

                string stru = "";
                if (pos < retstr.Length - 1)
                    stru = retstr.Substring(pos + 1, 1).Trim();

                // rain -car is unchanged, while rock-n roll becomes rock n roll and the trailing
                // '-' in x - is cleared.
                if (((stri == "") && (stru == "")) || ((stru == "") && (stri != "")) || ((stri != "") && (stru != "")))
                {
                    retstr = retstr.Substring(0, pos) + " " + retstr.Substring(pos + 1);
                }

                // The replacement keeps the length the same, so searching from pos+1 resumes just
                // after the character handled; at the last index the loop ends.
                if (pos < retstr.Length - 1)
                    pos = retstr.IndexOf('-', pos + 1);	//現在位置以降の'-'を検索
                else
                    pos = -1;
            }

            return retstr;
        }

        /// <summary>
        /// Same as removeIllegalCharacter, but it also deletes every parenthesis; used by the
        /// multi-field path of CreateWhereClause.
        /// </summary>
        public string removeIllegalCharacter2(string data)
        {

            var retstr = data.Replace(")AND(", " ").Replace(",", " ").Replace("[", " ").Replace("]", " ").Replace("&", " ").Replace("(", "").Replace(")", "");

            retstr = removeMissingQuotes(retstr);       // remove "

            int pos = retstr.IndexOf('-');	// check minus term
            while (pos >= 0)
            {
                string stri = "";
                if (pos > 0)
                    stri = retstr.Substring(pos - 1, 1).Trim();

                string stru = "";
                if (pos < retstr.Length - 1)
                    stru = retstr.Substring(pos + 1, 1).Trim();

                if (((stri == "") && (stru == "")) || ((stru == "") && (stri != "")) || ((stri != "") && (stru != "")))
                {
                    retstr = retstr.Substring(0, pos) + " " + retstr.Substring(pos + 1);
                }

                if (pos < retstr.Length - 1)
                    pos = retstr.IndexOf('-', pos + 1);	//現在位置以降の'-'を検索
                else
                    pos = -1;
            }

            return retstr;
        }

        /// <summary>
        /// With existing text, the result is "(old)" followed directly by sFieldBool, a space and
        /// the clause; with none, the clause becomes the whole text.
        /// </summary>
        public void AddSearchParam(string clause, string sFieldBool)
        {
            if (sqlString.Length > 0)
                sqlString = "(" + sqlString + ")" + sFieldBool + " " + clause;
            else
                sqlString = clause;
        }

        /// <summary>
        /// Adds a field-scoped FTS clause for one or more "+"-separated field names and joins it to
        /// the accumulated text with sFieldBool. Returns with nothing changed when the values or
        /// names are empty after trimming.
        /// </summary>
        public void AddSearchParam(string sFieldName, string sFieldValues, string sFieldBool, bool isExact=false)
        {
            // Existing text is wrapped first so that its own operators bind before sFieldBool.
            if (sqlString.Length > 0)
                sqlString = "(" + sqlString + ")";//先頭に開きカッコを補う

            // "||" means OR. ")AND(" becomes a space and every parenthesis is removed, leaving a
            // flat list of words, quoted phrases, OR and "-" terms.
            sFieldValues = sFieldValues.Replace("||", " OR ");
            sFieldValues = sFieldValues.Replace(")AND(", " ").Replace("(", "").Replace(")", "");

            string lower = "all";
            // Only the exact, case-sensitive name all expands to the full column list.
            if (string.Compare(sFieldName, lower) == 0)
            {
                sFieldName = "path+filename+description+bit_depth+channels+date_added+sample_rate+type+cd_title+artist+coding_history+original_date+originator_ref+originator+subcategory+category+comments+episode+frame_rate+group+library+location+project_name+rating+tape+scene+take+track_title+composer+designer+publisher+folder+genre+keywords+copyright+recordist+manufacturer+notes+microphone+directory+origination_time+unique_id+bpm+mood+short_id+cue_number+style+markers";
            }
            sFieldName = sFieldName.Trim();
            sFieldValues = sFieldValues.Trim();
            var fieldNames = sFieldName.ToLower();
            // Names are lowercased and spaces become underscores, so Track Title becomes
            // track_title.
            fieldNames = fieldNames.Replace(" ", "_");
            if (sFieldValues.Length == 0 || fieldNames.Length == 0) return;

            var searchFields = new Dictionary<string, List<string>>();
            var indiFields = fieldNames.Split(new string[] { "+" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var fName in indiFields)
            {
                // Aliases are expanded by GetFullFieldName; two names that map to one column, such
                // as desc+description, make Dictionary.Add throw.
                searchFields.Add(GetFullFieldName(fName), new List<string>());
            }

            // Terms come back quoted, with "*" unless isExact. Exclusions come back as NOT
            // "word"*, and a middle OR comes back as the token OR in quotes.
            var terms = RebuildTerms(sFieldValues,isExact);
            var notTerms = new List<string>();
            foreach (var _not in terms.Where(x => x.StartsWith("NOT")).ToList())
            {
                notTerms.Add(_not);
            }

            var fieldQuery = "";

            // Consumes terms front to back. A term followed by the OR marker is held in
            // fieldQuery, and offset skips the marker; the next term not followed by OR closes the
            // group. With field description and terms "a"*, "OR", "b"*, the first pass holds
            // description:"a"* OR , and the second adds (description:"a"* OR description:"b"*) to
            // that field's list. NOT terms are skipped here and handled below.
            while (terms.Count > 0)
            {
                var strLine = terms[0];
                terms.RemoveAt(0);
                int offset = 0;

                foreach (var fName in searchFields.Keys)
                {
                    if (strLine.StartsWith("NOT") == false)
                    {
                        var _qStr = fName + ":" + strLine;
                        if (terms.Count > 0)
                        {
                            if (terms[0] == "\"OR\"")
                            {
                                fieldQuery += _qStr + " " + "OR" + " ";
                                offset = 1;
                            }
                            else
                            {
                                if (fieldQuery.Length > 0)
                                    _qStr = "(" + fieldQuery + _qStr + ")";
                                fieldQuery = "";
                            }
                        }
                        else
                        {
                            if (fieldQuery.Length > 0)
                                _qStr = "(" + fieldQuery + _qStr + ")";
                            fieldQuery = "";
                        }

                        if (fieldQuery.Length == 0)
                            searchFields[fName].Add(_qStr);
                    }
                }

                // The OR marker is dropped only after every field has seen the current term.
                terms.RemoveRange(0, offset);
            }


            // Every NOT term is appended to the last entry that contains no OR; the OR entries
            // after it are counted in orCount.
            foreach (var key in searchFields.Keys)
            {
                var vals = (List<string>)searchFields[key];
                var orCount = 0;
                for (int i = vals.Count - 1; i >= 0; i--)
                {
                    if (vals[i].Contains("OR") == false)
                    {
                        foreach (var notstr in notTerms)
                        {
                            vals[i] += " " + notstr;
                        }
                        break;
                    }
                    else
                    {
                        orCount += 1;
                    }
                }

                // With only NOT terms, the field gets one entry of the form (field:NOT "x"* NOT
                // "y"*).
                if (vals.Count == 0)
                {
                    if (notTerms.Count > 0)
                    {
                        var _word = key + ":";
                        foreach (var _not in notTerms)
                        {
                            _word += _not + " ";
                        }
                        _word = _word.Trim();
                        vals.Add("(" + _word + ")");
                    }
                }
                else
                {
                    // When every entry contains OR, no plain entry can carry the exclusions, so
                    // BuildNotTerms copies them into each OR alternative.
                    if (orCount == vals.Count && notTerms.Count > 0)
                    {
                        for (var i = 0; i < vals.Count; i++)
                        {
                            vals[i] = BuildNotTerms(vals[i], notTerms);
                        }
                    }
                }

            }

            // Each field's entries are joined with AND and wrapped, and the fields are joined with
            // OR, so any one field may satisfy the whole term list; e.g. (description:"a"*) OR
            // (filename:"a"*).
            var values = new StringBuilder();
            foreach (var vs in searchFields.Values)
            {
                var _b = new StringBuilder();
                foreach (var v in vs)
                {
                    _b.Append(v);
                    _b.Append(" AND ");
                }
                var _builder = _b.ToString();
                if (_builder.EndsWith(" AND "))
                {
                    _builder = _builder.Substring(0, _builder.Length - 5);
                }
                values.Append("(" + _builder + ")");
                values.Append(" OR ");
            }
            var sql = values.ToString();
            if (sql.EndsWith(" AND "))
            {
                sql = sql.Substring(0, sql.Length - 5);
            }
            // Removes the " OR " left after the last field.
            if (sql.EndsWith(" OR "))
            {
                sql = sql.Substring(0, sql.Length - 4);
            }

            // When the new clause is empty, the accumulated text stays as it was.
            if (sqlString.Length > 0 && sql.Length > 0)
            {
                sqlString = sqlString + " " + sFieldBool + " " + sql;
            }
            else if (sqlString.Length == 0 && sql.Length > 0)
            {
                sqlString = sql;
            }

            // Wrapping whenever " OR " appears keeps the whole text as one unit when a later call
            // joins it with AND or NOT.
            if (sqlString.Contains(" OR ")) sqlString = "(" + sqlString + ")";
            hasParameter = true;
        }

        /// <summary>
        /// Strips every parenthesis, splits on " OR " and appends all NOT terms to each
        /// alternative: (f:"a"* OR f:"b"*) with NOT "c"* becomes (f:"a"* NOT "c"* OR f:"b"* NOT
        /// "c"*).
        /// </summary>
        private static string BuildNotTerms(string query, List<string> not_terms)
        {
            query = query.Replace("(", "").Replace(")", "");
            var terms = query.Split(new string[] { " OR " }, StringSplitOptions.RemoveEmptyEntries);
            var _new = "";
            foreach (var term in terms)
            {
                var _str = term;
                foreach (var _not in not_terms)
                {
                    _str = _str + " " + _not;
                }
                _new = _new + _str + " OR ";
            }
            if (_new.EndsWith(" OR "))
                _new = _new.Substring(0, _new.Length - 4);
            return "(" + _new + ")";
        }

        /// <summary>
        /// Splits on spaces and regroups quoted phrases. A token quoted at both ends is kept as is,
        /// with no "*". A token that opens a quote starts collecting words until a word ending in a
        /// quote closes the phrase. Other words are quoted and get "*" unless isExact, -word
        /// becomes NOT "word"*, and a lone "-" is dropped. Example: rain "heavy wind" -car gives
        /// "rain"*, "heavy wind" and NOT "car"*.
        /// </summary>
        private static List<string> RebuildTerms(string input, bool isExact = false)
        {
            var retstrs = new List<string>();
            var _builder = new StringBuilder();
            var quoteStart = false;
            var strs = input.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).ToList();
            while (strs.Count > 0)
            {
                var _str = strs[0];
                strs.RemoveAt(0);
                if (_str.StartsWith("\"") && _str.EndsWith("\""))
                {
                    quoteStart = false;
                    _builder.Clear();
                    retstrs.Add(_str);
                }
                else if (_str.StartsWith("\""))
                {
                    quoteStart = true;
                    _builder.Clear();
                    _builder.Append(_str);
                    _builder.Append(" ");
                }
                else if (_str.EndsWith("\""))
                {
                    _builder.Append(_str);
                    retstrs.Add(_builder.ToString());
                    quoteStart = false;
                }
                else if (quoteStart == true)
                {
                    _builder.Append(_str);
                    _builder.Append(" ");
                }
                else if (_str == "OR")
                {
                    // A middle OR is emitted quoted as "OR", which AddSearchParam reads as the OR
                    // operator.
                    if (strs.Count > 0)
                        retstrs.Add("\"" + _str + "\"");
                }
                else if (_str.StartsWith("-") && _str.Length > 1)
                {
                    retstrs.Add("NOT " + "\"" + _str.Substring(1) + "\"" + (isExact == true ? "" : "*" )); 
                }
                else if (_str != "-") {
                    retstrs.Add("\"" + _str + "\"" + (isExact == true ? "" : "*"));
                }

            }

            return retstrs;
        }

        /// <summary>
        /// Aliases are compared case-insensitively; any other name is returned unchanged with its
        /// case kept, so Cat gives category while Genre stays Genre.
        /// </summary>
        public static string GetFullFieldName(string fname)
        {
            switch (fname.ToLower())
            {
                case "desc":
                    return "description";
                case "fname":
                    return "filename";
                case "fold":
                    return "folder";
                case "dir":
                    return "directory";
                case "cat":
                    return "category";
                case "kwrds":
                    return "keywords";
            }
            return fname;
        }

        /// <summary>
        /// True when every space-separated token starts with "-", as in -car -dog; false for blank
        /// input or when any token lacks the prefix, as in rain -car.
        /// </summary>
        public static bool IsOnlyNotQuery(string value)
        {
            if (value.Trim().Length == 0)
                return false;
            var strs = value.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            var count = 0;
            foreach (var str in strs)
            {
                if (str.StartsWith("-"))
                    count += 1;
            }
            if (count == strs.Length)
                return true;

            return false;
        }

        /// <summary>
        /// Builds a plain SQL condition, not an FTS expression. Each space-separated token or
        /// quoted phrase becomes a LIKE '%token%' test over the given fields, or a Not LIKE test
        /// when it starts with "-", and the tests are joined with sFieldBool. Returns "" for empty
        /// values; the result is returned, not stored in sqlString.
        /// </summary>
        public string AddSearchParamForNotQuery(
           string sFieldName,
           string sFieldValues, 
           string sFieldBool)
        {
            var selection = "";

            sFieldValues = sFieldValues.Replace("||", " OR ");

            var lower = "ALL";
            // Here only the exact capitalized name ALL expands to the full column list.
            if (string.Compare(sFieldName, lower) == 0)
            {
                sFieldName = "path+filename+description+bit_depth+channels+date_added+sample_rate+type+cd_title+artist+coding_history+original_date+originator_ref+originator+subcategory+category+comments+episode+frame_rate+group+library+location+project_name+rating+tape+scene+take+track_title+composer+designer+publisher+folder+genre+keywords+copyright+recordist+manufacturer+notes+microphone+directory+origination_time+unique_id+bpm+mood+short_id+cue_number+style+markers";
            }

            sFieldName = sFieldName.Trim();
            sFieldValues = sFieldValues.Trim();
            var fieldNames = sFieldName.ToLower();
            fieldNames = fieldNames.Replace(" ", "_");
            if (sFieldValues.Length == 0) return "";

            // Every standalone "AND" word is removed.
            sFieldValues = Regex.Replace(sFieldValues, "\\bAND\\b", " ").Replace("(", "").Replace(")", "");

            // Spaces outside quotes become "%" and the quotes are dropped, so a quoted phrase
            // stays one token; each token is then split again on backslashes. Example: rain "heavy
            // wind" -car gives rain, heavy wind and -car.
            foreach (string strSource3 in WhiteSpaceToToken(sFieldValues, "%").Split('%'))
            {
                foreach (string strLine in strSource3.Split('\\'))
                {
                    var line = strLine;
                    string notString = " LIKE ";
                    if (line.Length > 0)
                    {
                        if (line.StartsWith("-") && line.Length > 1)
                        {
                            notString = " Not LIKE ";
                            line = line.Substring(1);
                        }

                        // Single quotes are doubled so the value stays inside the SQL string
                        // literal: o'clock becomes o''clock.
                        line = line.Replace("'", "''");

                        if (selection.Length > 0)
                        {
                            selection = selection + " " + sFieldBool + " " + this.multiFieldSql(fieldNames, notString + "'%" + line + "%'");
                        }
                        else
                        {
                            selection = this.multiFieldSql(fieldNames, notString + "'%" + line + "%'");
                        }
                    }

                }
            }

            return selection;
        }

        /// <summary>
        /// Applies one LIKE or Not LIKE suffix to each "+"-separated field, wrapping each column in
        /// ifnull(...,'') so a NULL column compares as empty text. An underscore in the condition
        /// is escaped with a backslash and an ESCAPE '\' clause is added, since "_" is a LIKE
        /// wildcard.
        /// </summary>
        string multiFieldSql(string sFields, string sLine)
        {
            int num = sFields.IndexOf("+", 0);
            string str = "";
            if (num < 1)
            {
                str = (sLine.ToLower().Contains("_")) ? "ifnull([" + GetFullFieldName(sFields) + "],'')" + sLine.Replace("_", "\\_") + " ESCAPE '\\' " : "ifnull([" + GetFullFieldName(sFields) + "],'')" + sLine;
            }
            else
            {
                var _field_names = sFields.Split('+');
                for (int i = 0; i < _field_names.Length; i++)
                {
                    _field_names[i] = (sLine.ToLower().Contains("_")) ? "ifnull([" + GetFullFieldName(_field_names[i]) + "],'')" + sLine.Replace("_", "\\_") + " ESCAPE '\\' " : "ifnull([" + GetFullFieldName(_field_names[i]) + "],'')" + sLine;
                }

                // Not LIKE tests are joined with AND, so the text must be absent from every field;
                // LIKE tests are joined with OR, so any field may contain it.
                if (sLine.ToLower().Contains("not like"))
                {
                    str = "(" + string.Join(" AND ", _field_names) + ")";
                }
                else
                {
                    str = "(" + string.Join(" OR ", _field_names) + ")";
                }

            }
            return str;
        }

        /// <summary>
        /// Replaces each space outside double quotes with sToken, then removes every double quote;
        /// e.g. a "b c" d with "%" becomes a%b c%d. With the one-character token used here the
        /// length does not change, so index i stays aligned.
        /// </summary>
        string WhiteSpaceToToken(string strSql, string sToken)
        {
            string strValues = strSql;
            bool quot = false;
            for (int i = 0; i < strValues.Length; i++)
            {
                string _s = strValues.Substring(i, 1);
                if (_s == "\"")
                {
                    quot = !quot;
                }
                if (_s == " " && !quot)
                {
                    strValues = strValues.Substring(0, i) + sToken + strValues.Substring(i + 1, (strValues.Length - i) - 1);
                }
            }
            return strValues.Replace("\"", "");
        }
    }
}
