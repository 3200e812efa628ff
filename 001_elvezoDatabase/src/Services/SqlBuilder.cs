/*
 * Builds SQL text for searching a sound table: CreateQuery turns simple and advanced search inputs
 * into a paged data query and a matching count query, and an overload selects rows by id.
 * Filtering runs in one of two modes: LIKE conditions built by QueryBuilder against the table
 * columns, or a full-text match expression built by FTSQueryBuilder and run against v_sound. Both
 * modes sort advanced entries into the same lists for collections, folders, imports, cloudpacks
 * and groups. Those lists then become IN and NOT IN subqueries ANDed onto the text filter.
 * QueryBuilder keeps one accumulating clause string, so each call creates a new instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using elvezo.Model;
using elvezo.Helper;


namespace elvezo.Database.Services
{
    /// <summary>
    /// Holds no state; each CreateQuery call creates its own builder, so calls never share clause
    /// text.
    /// </summary>
    public static class SqlBuilder
    {
        /// <summary>
        /// Returns (data query, count query). Both get the same WHERE text, but only the data query
        /// gets the LIMIT, so the count covers every matching row. searchFieldValuePairs are
        /// free-text searches and fieldValuePairs are advanced entries keyed by field name. isFTS
        /// true picks the full-text path; false picks the LIKE path.
        /// </summary>
        public static (string, string) CreateQuery(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] fieldValuePairs, int limit, bool isFTS = true)
        {

            //
            // create Query
            //
            string DataSQL, TotalCountQuery, WhereSQL1, sTail;

            //
            // limit phrase
            //
            sTail = " LIMIT " + limit.ToString();
            // A limit of zero or less drops the LIMIT clause and returns all rows; limit 50
            // appends " LIMIT 50".
            if (limit <= 0)
                sTail = "";


            //
            // clausal
            //
            List<string> imports1 = new List<string>();
            // Lists ending in 1 receive values written with a leading "-" (minus removed) and
            // drive exclusions; lists ending in 2 receive plain values and drive inclusions.
            List<string> imports2 = new List<string>();
            List<string> cloudpacks1 = new List<string>();
            List<string> cloudpacks2 = new List<string>();
            List<string> groups1 = new List<string>();
            List<string> groups2 = new List<string>();
            List<string> folders = new List<string>();
            List<string> collections2 = new List<string>();
            WhereSQL1 = "";

            // Membership conditions built after the text filter; they are ANDed together and then
            // ANDed with it.
            List<string> res = new List<string>();

            //
            // Search Mode
            //

            if (isFTS == false)
            {
                // LIKE Search
                QueryBuilder qb = new QueryBuilder();

                //single search params
                (List<string> exactresult, List<string> eliminatedresult) = qb.CreateWhereClause2(searchFieldValuePairs.ToList());
                // Every free-text pair is added with the same join operator, chosen from how the
                // first pair's value tokenizes.
                foreach (KeyValuePair<string, string> srcfieldproperty in searchFieldValuePairs)
                {
                    string fieldname = srcfieldproperty.Key;
                    string valule = srcfieldproperty.Value; ;

                    // When the text has only minus terms and no positive ones, such as "-hum
                    // -hiss", the pairs are joined with AND so every exclusion must hold;
                    // otherwise OR lets a row match any pair.
                    if (exactresult.Count == 0 && eliminatedresult.Count > 0)
                    {
                        // Single quotes are doubled in both name and value because both end up
                        // inside SQL string literals.
                        qb.AddSearchParam(fieldname.Replace("'", "''"), valule.Replace("'", "''"), "AND", "");
                    }
                    else
                    {
                        qb.AddSearchParam(fieldname.Replace("'", "''"), valule.Replace("'", "''"), "OR", "");
                    }
                }


                //advanced search params
                foreach (KeyValuePair<string, SearchModel> fieldproperty in fieldValuePairs)
                {
                    string key = fieldproperty.Key;
                    SearchModel value = fieldproperty.Value;

                    // A collection value may hold several ids separated by "::"; empty pieces are
                    // dropped, so "a::b::" gives a and b.
                    if (key == "collection")
                    {
                        foreach (string sid in value.Value.Split("::", StringSplitOptions.RemoveEmptyEntries))
                            collections2.Add(sid);
                        continue;
                    }
                    else if (key == "import")
                    {
                        // A leading minus marks an exclusion and is stripped before storing, so
                        // "-12" goes into imports1 as "12".
                        if (value.Value.StartsWith("-"))
                        {
                            imports1.Add(value.Value.Substring(1));
                        }
                        else
                            imports2.Add(value.Value);
                        continue;
                    }
                    else if (key == "cloudpack")
                    {
                        if (value.Value.StartsWith("-"))
                        {
                            cloudpacks1.Add(value.Value.Substring(1));
                        }
                        else
                            cloudpacks2.Add(value.Value);
                        continue;
                    }
                    else if (key == "group")
                    {
                        if (value.Value.StartsWith("-"))
                        {
                            groups1.Add(value.Value.Substring(1));
                        }
                        else
                            groups2.Add(value.Value);
                        continue;
                    }
                    else if (key == "folder")
                    {
                        // Folders are collected here and turned into ORed conditions after all
                        // entries are sorted.
                        folders.Add(value.Value);
                        continue;
                    }
                    else if (
                        (!GeneralDataService.NumericFields.Contains(key) && (value.Condition == "has either" || value.Condition == "contains" || value.Condition == "has exactly")) ||
                        value.Type != Model.Enum.PeekItemType.Number
                    )
                    {
                        // Entries reach this block only when they are text-like: a field outside
                        // NumericFields with one of the three text conditions, or any entry whose
                        // Type is not Number. Number-typed entries that fail both tests add
                        // nothing in this method, and an empty value is skipped.
                        if (value.Value.Length == 0)
                            continue;

                        // "has either" joins with OR; every other condition joins with AND and
                        // passes the condition through.
                        if (value.Condition == "has either")
                        {
                            qb.AddSearchParam(key.Replace("'", "''"), value.Value.Replace("'", "''"), "OR", "");
                        }
                        else
                        {
                            qb.AddSearchParam(key.Replace("'", "''"), value.Value.Replace("'", "''"), "AND", value.Condition);
                        }
                    }
                }

                //search by folder
                List<string> fullpath_clausal = new List<string>();
                // GetSearchParam builds the clause without touching qb's accumulated text, so the
                // folder conditions can be ORed among themselves and then ANDed onto the rest as
                // one group. On macOS the folder is matched against the path column, elsewhere
                // against the folder column.
                foreach (string searchfolder in folders)
                {
                    if (Utils.IsMacOS())
                        fullpath_clausal.AddRange(qb.GetSearchParam("path", searchfolder.Replace("'", "''"), "OR", ""));
                    else
                        fullpath_clausal.AddRange(qb.GetSearchParam("folder", searchfolder.Replace("'", "''"), "OR", ""));
                }

                //search fullpath
                string fullpath_clausal1 = "";
                // Collection ids become a quoted IN list; on macOS they are compared with the path
                // column directly, so ids a and b give (path IN('a','b')).
                if (collections2.Count > 0)
                {
                    if (Utils.IsMacOS())
                    {
                        string concatednIds = string.Join(",", collections2.Select(x => { return "'" + x.ToString().Replace("'", "''") + "'"; }).ToArray());
                        fullpath_clausal1 = "(path IN(" + concatednIds + "))";
                    }
                    else
                    {
                        // Elsewhere a collection is matched by each entry's folder and filename pair.
                        string concatednIds = string.Join(",", collections2.Select(x => { return "'" + x.ToString().Replace("'", "''") + "'"; }).ToArray());
                        fullpath_clausal1 = "(folder || '" + Path.DirectorySeparatorChar + "' || filename IN(" + concatednIds + "))";
                    }
                }


                // Starts the WHERE text from the accumulated LIKE clause, or from an empty string
                // when no text search was added.
                WhereSQL1 = qb.GetSearchParams();

                // Folder conditions either open the WHERE or are ANDed on in parentheses, which
                // keeps their internal ORs grouped.
                if (fullpath_clausal.Count > 0)
                {
                    if (WhereSQL1.Length == 0)
                        WhereSQL1 = " WHERE " + string.Join(" OR ", fullpath_clausal);
                    else
                        WhereSQL1 += " AND (" + string.Join(" OR ", fullpath_clausal) + ")";
                }

                // Collections are applied through a subquery that selects matching rowids from
                // v_sound and compares them with id.
                if (fullpath_clausal1 != "")
                {
                    if (WhereSQL1 == "")
                        WhereSQL1 += " WHERE id in (select rowid from v_sound where " + fullpath_clausal1 + ")";
                    else
                        WhereSQL1 += " AND id in (select rowid from v_sound where " + fullpath_clausal1 + ")";
                }
            }
            else
            {
                // Full-text branch: field entries become pieces of one match expression
                // accumulated by FTSQueryBuilder.
                Dictionary<string, string> imageSearchOption = new Dictionary<string, string>();
                FTSQueryBuilder qb = new FTSQueryBuilder();

                //single search parmas
                qb.CreateWhereClause2(searchFieldValuePairs.ToList());

                //advanced search params
                foreach (KeyValuePair<string, SearchModel> fieldproperty in fieldValuePairs)
                {
                    string key = fieldproperty.Key;
                    SearchModel value = fieldproperty.Value;

                    // Collection, import, cloudpack and group entries are sorted exactly as in the
                    // LIKE branch.
                    if (key == "collection")
                    {
                        foreach (string sid in value.Value.Split("::", StringSplitOptions.RemoveEmptyEntries))
                            collections2.Add(sid);
                        continue;
                    }
                    else if (key == "import")
                    {
                        if (value.Value.StartsWith("-"))
                        {
                            imports1.Add(value.Value.Substring(1));
                        }
                        else
                            imports2.Add(value.Value);
                        continue;
                    }
                    else if (key == "cloudpack")
                    {
                        if (value.Value.StartsWith("-"))
                        {
                            cloudpacks1.Add(value.Value.Substring(1));
                        }
                        else
                            cloudpacks2.Add(value.Value);
                        continue;
                    }
                    else if (key == "group")
                    {
                        if (value.Value.StartsWith("-"))
                        {
                            groups1.Add(value.Value.Substring(1));
                        }
                        else
                            groups2.Add(value.Value);
                        continue;
                    }
                    else if (key == "folder" || key == "path")
                    {
                        // Here both the folder and the path keys feed the folder list.
                        folders.Add(value.Value);
                        continue;
                    }
                    else if (
                        (!GeneralDataService.NumericFields.Contains(key) && (value.Condition == "has either" || value.Condition == "contains" || value.Condition == "has exactly")) ||
                        value.Type != Model.Enum.PeekItemType.Number
                    )
                    {

                        if (value.Value.Length == 0)
                            continue;

                        string tempValue = value.Value;
                        // The field name keeps doubled quotes and is lowercased, while the keyword
                        // has its single quotes removed outright; the whole match expression is
                        // later placed inside one single-quoted SQL literal.
                        string strfield = key.Replace("'", "''").Trim().ToLower();
                        string strkeyword = tempValue.Replace("'", "").Trim();

                        string result = ExpressionParser.CreateExtraClauseForFTSQuery(strfield, strkeyword);

                        // "has either" joins with OR; an empty condition, "contains" and "has
                        // exactly" all join with AND; any other condition adds nothing.
                        if (value.Condition == "has either")
                        {
                            qb.AddSearchParam(result, "OR");
                        }
                        else if (value.Condition == "" || value.Condition == "contains")
                        {
                            qb.AddSearchParam(result, "AND");
                        }
                        else if (value.Condition == "has exactly")
                        {
                            qb.AddSearchParam(result, "AND");
                        }
                    }

                }

                //search by folder or path
                List<string> fullpath_clausal = new List<string>();
                // Each folder becomes a column-scoped phrase with a trailing *, which full-text
                // query syntax treats as a prefix match, so any path beginning with the folder
                // text matches.
                foreach (string searchfolder in folders)
                {
                    string _searchfolder = searchfolder.Replace("'", "''");
                    if (Utils.IsMacOS())
                        fullpath_clausal.Add($"(path: \"{_searchfolder}\"*)");
                    else
                        fullpath_clausal.Add($"(folder: \"{_searchfolder}\"*)");
                }

                //search path
                string collectionSQL = "";
                if (collections2.Count > 0)
                {
                    if (Utils.IsMacOS())
                    {
                        string concatednIds = string.Join(",", collections2.Select(x => { return "'" + x.ToString().Replace("'", "''") + "'"; }).ToArray());
                        collectionSQL = "(path IN(" + concatednIds + "))";
                    }
                    else
                    {
                        string concatednIds = string.Join(",", collections2.Select(x => { return "'" + x.ToString().Replace("'", "''") + "'"; }).ToArray());
                        collectionSQL = "(folder || '" + Path.DirectorySeparatorChar + "' || filename IN(" + concatednIds + "))";
                    }
                }

                // All folder phrases are ORed, and that group is ANDed onto the match expression.
                if (fullpath_clausal.Count > 0)
                {
                    qb.AddSearchParam("(" + string.Join(" OR ", fullpath_clausal) + ")", "AND");
                }


                //////create query
                string where = qb.GetSearchParams();
                // The match expression goes inside one quoted literal against v_sound; when there
                // are no terms, no WHERE is written.
                if (where.Length > 0)
                    WhereSQL1 = " WHERE v_sound match '" + where + "'";
                // Collection conditions are ordinary SQL outside the match literal and are ANDed
                // after it.
                if (collectionSQL != "")
                {
                    if (WhereSQL1 == "")
                        WhereSQL1 += " WHERE " + collectionSQL;
                    else
                        WhereSQL1 += " AND " + collectionSQL;
                }
            }

            // Only whether groups1 is non-empty matters: the excluded sounds are those in groups
            // flagged isDimmed=1, not the listed values. Imports behave the same way just below.
            if (groups1.Count > 0)
            {
                res.Add("(id not in (select idSound from groups_sound where idGroup IN (select idGroup from groups where isDimmed=1)))");
            }
            if (imports1.Count > 0)
            {
                res.Add("(id not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1)))");
            }

            // Cloudpack exclusions use the listed ids themselves.
            if (cloudpacks1.Count > 0)
            {
                res.Add("(id not in (select idSound from cloudpacks_sound where idCloudPack IN (" + ToSqlInList(cloudpacks1) + ")))");
            }

            // Inclusions keep only sounds that belong to one of the listed groups, imports or
            // cloudpacks. Each kind is a separate condition, so several kinds given together must
            // all hold.
            if (groups2 != null && groups2.Count > 0)
            {
                res.Add("(id in (select idSound from groups_sound where idGroup IN (" + ToSqlInList(groups2) + ")))");
            }
            if (imports2.Count > 0)
            {
                res.Add("(id in (select idSound from imports_sound where idImport IN (" + ToSqlInList(imports2) + ")))");
            }

            if (cloudpacks2.Count > 0)
            {
                res.Add("(id in (select idSound from cloudpacks_sound where idCloudPack IN (" + ToSqlInList(cloudpacks2) + ")))");
            }

            // Blank or null numeric columns are read as 0, rating defaults to 3 and is_split to
            // -1. colorcode is looked up from the groups row whose groupname equals the sound's
            // group. The word nolock after the table name is parsed as a table alias.
            DataSQL = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,-1) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock ";
            TotalCountQuery = "SELECT count(id) as total_count FROM sound nolock ";

            // In full-text mode WhereSQL1 filters v_sound, so it is wrapped in an id IN (SELECT
            // rowid ...) subquery. The membership conditions then apply to sound directly.
            if (isFTS == true)
            {
                if (WhereSQL1.Length > 0)
                {
                    DataSQL += "WHERE id IN (SELECT rowid FROM v_sound " + WhereSQL1 + ")";
                    TotalCountQuery += "WHERE id IN (SELECT rowid FROM v_sound " + WhereSQL1 + ")";
                    if (res.Count > 0)
                    {
                        DataSQL += " AND (" + String.Join(" AND ", res) + ")";
                        TotalCountQuery += " AND (" + String.Join(" AND ", res) + ")";
                    }
                }
                else if (res.Count > 0)
                {
                    DataSQL += " WHERE (" + String.Join(" AND ", res) + ")";
                    TotalCountQuery += " WHERE (" + String.Join(" AND ", res) + ")";
                }
            }
            else
            {
                // In LIKE mode WhereSQL1 already starts with WHERE and names sound columns, so it
                // is appended as is and the memberships are ANDed after it.
                if (WhereSQL1.Length > 0)
                {
                    DataSQL += WhereSQL1;
                    TotalCountQuery += WhereSQL1;
                    if (res.Count > 0)
                    {
                        DataSQL += " AND (" + String.Join(" AND ", res) + ")";
                        TotalCountQuery += " AND (" + String.Join(" AND ", res) + ")";
                    }
                }
                else if (res.Count > 0)
                {
                    DataSQL += " WHERE (" + String.Join(" AND ", res) + ")";
                    TotalCountQuery += " WHERE (" + String.Join(" AND ", res) + ")";
                }
            }


            // LIMIT is added last and only to the data query.
            DataSQL += sTail;

            return (DataSQL, TotalCountQuery);
        }

        /// <summary>
        /// Splits each value on commas, trims, drops blanks, leaves integers bare and quotes
        /// anything else with its single quotes doubled. For ["3, 7", "a'b"] the result is
        /// 3,7,'a''b'. When every piece is blank the result is an empty string.
        /// </summary>
        private static string ToSqlInList(List<string> values)
        {
            return string.Join(",", values
                .SelectMany(v => v.Split(','))
                .Select(v => v.Trim())
                .Where(v => v.Length > 0)
                .Select(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ? v : "'" + v.Replace("'", "''") + "'"));
        }

        /// <summary>
        /// Selects the same columns as the search query for the given ids, joined with commas into
        /// one IN list, with no LIMIT.
        /// </summary>
        public static string CreateQuery(long[] ids)
        {
            string WhereSQL = " WHERE [id] in (" + String.Join(",", ids) + ")";
            string DataSQL = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,-1) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock " + WhereSQL;
            return DataSQL;

        }
    }

    //QueryBuilderClass
    internal class QueryBuilder
    {
        /// <summary>
        /// Accumulated condition text. Each AddSearchParam call combines into it, so the order of
        /// calls decides the grouping.
        /// </summary>
        private string sqlString = "";
        /// <summary>
        /// Wraps the accumulated text as " WHERE (...)", or returns an empty string when nothing
        /// was added.
        /// </summary>
        public string GetSearchParams()
        {
            if (sqlString.Length > 0)
                return " WHERE (" + sqlString + ")";
            else
                return "";
        }
        /// <summary>
        /// Tokenizes only the first pair's value into positive terms and minus terms; CreateQuery
        /// uses the two lists only to choose a join operator.
        /// </summary>
        public (List<string>, List<string>) CreateWhereClause2(List<KeyValuePair<string, string>> searchFieldValuePairs)
        {
            // No pairs, or an empty first value, gives two empty lists.
            if (searchFieldValuePairs.Count == 0 || string.IsNullOrEmpty(searchFieldValuePairs[0].Value))
            {
                return (new List<string>(),new List<string>());
            }
            // Rewrites word operators before matching: " OR " becomes "|" so an OR chain forms one
            // token, and " AND " becomes a space so its sides become separate tokens.
            string toRegex = searchFieldValuePairs[0].Value.Replace(" OR ", "|").Replace(" AND ", " ");
            List<string> sArray = new List<string>();

            string pattern = "(\\-[a-zA-Z0-9\\-\\p{L}]*)|([a-zA-Z0-9\\-\\p{L}\\|]*)|([a-zA-Z0-9\\-\\p{L}]*)|(\"[a-zA-Z0-9\\-\\p{L}\\s]*\")";//negative character followed by not containing spaces | characters clause is one combined unit
            // Every alternative in the pattern can match an empty string, so empty matches occur
            // between tokens; the check below filters them out.
            MatchCollection tokens = System.Text.RegularExpressions.Regex.Matches(toRegex, pattern, RegexOptions.IgnoreCase);
            if (tokens.Count > 0)
            {
                foreach (System.Text.RegularExpressions.Match match in tokens)
                {
                    if (match.Success && !string.IsNullOrEmpty(match.Value) && !string.IsNullOrWhiteSpace(match.Value))
                    {
                        sArray.Add(match.Value);
                    }
                }
            }

            List<string> exactresult = new List<string>();//whole match phrase between "", then position fulltext data    ==>  order sensitive
            List<string> eliminatedresult = new List<string>();//condition between "-"


            // A minus token is stored without its minus, a token starting with a double quote is
            // kept whole, and an OR chain is turned into prefix terms.
            foreach (string item in sArray)
            {
                string token = item.Trim();
                if (token.StartsWith("-"))
                {
                    token = token.Substring(1);
                    eliminatedresult.Add(token);
                }
                else if (token.StartsWith("\""))
                {
                    exactresult.Add(token);
                }
                else
                {
                    if (token.Contains("|"))
                    {
                        // For "drum OR snare -kick" the rewrite gives "drum|snare -kick" with
                        // tokens drum|snare and -kick. The first becomes "drum* OR snare*"; the
                        // second puts kick in the eliminated list.
                        token = token.Replace(" ", "").Replace("||", "|").Replace("|", "* OR ") + "*";
                        exactresult.Add(token);
                    }
                    else
                    {
                        exactresult.Add(token);
                    }
                }
            }

            return (exactresult, eliminatedresult);

        }

        /// <summary>
        /// Parses one field's search value into LIKE conditions and merges them into sqlString
        /// using sFieldBool. Values holding OR go through CreateORList; otherwise each
        /// space-separated term becomes its own ANDed condition.
        /// </summary>
        public void AddSearchParam(string sFieldName, string sFieldValues, string sFieldBool, string condition = "")
        {
            // "||" in a value is treated as OR.
            sFieldValues = sFieldValues.Replace("||", " OR ");
            string allcomparestr = "ALL";

            // Only the exact, case-sensitive name ALL expands to a plus-joined column list, which
            // multiFieldSql splits into one condition per column.
            if (String.Compare(sFieldName, allcomparestr) == 0)
                sFieldName = "path+filename+description+bit_depth+channels+date_added+sample_rate+type+cd_title+artist+coding_history+original_date+originator_ref+originator+subcategory+category+comments+episode+frame_rate+group+library+location+project_name+rating+tape+scene+take+track_title+composer+designer+publisher+folder+genre+keywords+copyright+recordist+manufacturer+notes+microphone+directory+origination_time+unique_id+bpm+mood+short_id+cue_number+style+markers";

            sFieldName = sFieldName.Trim();
            sFieldValues = sFieldValues.Trim();

            // Field names are lowercased with spaces turned into underscores, so "Track Title"
            // becomes track_title.
            string srcFieldName = sFieldName.ToLower();
            srcFieldName = srcFieldName.Replace(" ", "_");

            // A blank value leaves sqlString unchanged.
            if (sFieldValues.Length == 0)
                return;

            if (sFieldValues.Contains(" OR "))
            {
                string sClause = "";
                // A value like "(a OR b)AND(c OR d)" is split on the word AND. Each side has its
                // parentheses removed and becomes its own OR list, and the lists are ANDed.
                if (sFieldValues.Contains(")AND("))
                {
                    string[] aValues = System.Text.RegularExpressions.Regex.Split(sFieldValues, "\\bAND\\b");
                    for (int i = 0; i < aValues.Length; i++)
                    {
                        string clause = CreateORList(aValues[i].Replace("(", "").Replace(")", ""), srcFieldName);
                        if (clause.Trim() != "")
                        {
                            if (sClause.Length > 0)
                            {
                                sClause = sClause + " AND " + clause;
                            }
                            else
                            {
                                sClause = sClause + clause;

                            }
                        }
                    }
                }
                else
                {
                    sClause = CreateORList(sFieldValues, srcFieldName);
                }

                // An OR value is joined to the existing conditions by sFieldBool like any other
                // value: OR appends, AND wraps everything so far, giving (prev) AND new.
                if (sqlString.Length > 0)
                {
                    sqlString = sFieldBool == "OR" ? sqlString + " OR " + sClause : "(" + sqlString + ") " + sFieldBool + " " + sClause;

                }
                else
                {
                    sqlString = sqlString + sClause;

                }
            }
            else
            {
                // Without OR, the word AND and all parentheses are removed, and terms are split on
                // unquoted spaces, so a quoted phrase stays one term.
                sFieldValues = Regex.Replace(sFieldValues, "\\bAND\\b", " ").Replace("(", "").Replace(")", "");
                // kick "snare roll" -hat becomes kick%snare roll%-hat, which splits into the terms
                // kick, snare roll and -hat.
                string[] searchStr = WhiteSpaceToToken(sFieldValues, "%").Split('%');

                List<string> sClauseList = new List<string>();
                foreach (string s in searchStr)
                {
                    // A backslash also separates terms within a piece.
                    foreach (string singlevalue in s.Split('\\'))
                    {
                        string val = singlevalue;
                        string comparsion = " LIKE ";

                        if (val.Length > 0)
                        {
                            // A lone "-" is kept as a literal LIKE term.
                            if (val.StartsWith("-") == true && val.Length > 1)
                            {
                                comparsion = " Not LIKE ";
                                val = val.Substring(1);
                            }


                            // Each term is a contains-match. Continuing the example on field desc,
                            // this yields ifnull([description],'') LIKE '%kick%', the same for
                            // snare roll, and Not LIKE '%hat%'.
                            sClauseList.Add(multiFieldSql(srcFieldName, comparsion + "'%" + val + "%'"));
                        }
                    }
                }

                // The first call sets sqlString. Later calls append with OR, or wrap the previous
                // text and join with AND to give (prev) AND (new).
                if (sqlString.Length == 0)
                {
                    sqlString = "(" + string.Join(" AND ", sClauseList.ToArray()) + ")";
                }
                else
                {
                    if (sFieldBool == "OR")
                    {
                        sqlString = sqlString + " " + sFieldBool + " (" + string.Join(" AND ", sClauseList.ToArray()) + ")";
                    }
                    else
                    {
                        sqlString = "(" + sqlString + ") " + sFieldBool + " (" + string.Join(" AND ", sClauseList.ToArray()) + ")";
                    }
                }
            }
        }
        /// <summary>
        /// Parses exactly like AddSearchParam but returns the clause in a list instead of merging
        /// it into sqlString. The list is empty for a blank value and holds one clause otherwise.
        /// </summary>
        public List<string> GetSearchParam(string sFieldName, string sFieldValues, string sFieldBool, string condition = "")
        {
            List<string> filter = new List<string>();

            sFieldValues = sFieldValues.Replace("||", " OR ");
            string allcomparestr = "ALL";

            if (String.Compare(sFieldName, allcomparestr) == 0)
                sFieldName = "path+filename+description+bit_depth+channels+date_added+sample_rate+type+cd_title+artist+coding_history+original_date+originator_ref+originator+subcategory+category+comments+episode+frame_rate+group+library+location+project_name+rating+tape+scene+take+track_title+composer+designer+publisher+folder+genre+keywords+copyright+recordist+manufacturer+notes+microphone+directory+origination_time+unique_id+bpm+mood+short_id+cue_number+style+markers";

            sFieldName = sFieldName.Trim();
            sFieldValues = sFieldValues.Trim();

            string srcFieldName = sFieldName.ToLower();
            srcFieldName = srcFieldName.Replace(" ", "_");

            if (sFieldValues.Length == 0)
                return filter;

            if (sFieldValues.Contains(" OR "))
            {
                string sClause = "";
                if (sFieldValues.Contains(")AND("))
                {
                    string[] aValues = System.Text.RegularExpressions.Regex.Split(sFieldValues, "\\bAND\\b");
                    for (int i = 0; i < aValues.Length; i++)
                    {
                        string clause = CreateORList(aValues[i].Replace("(", "").Replace(")", ""), srcFieldName);
                        if (clause.Trim() != "")
                        {
                            if (sClause.Length > 0)
                            {
                                sClause = sClause + " AND " + clause;
                            }
                            else
                            {
                                sClause = sClause + clause;

                            }
                        }
                    }
                }
                else
                {
                    sClause = CreateORList(sFieldValues, srcFieldName);
                }

                filter.Add(sClause);
            }
            else
            {
                sFieldValues = Regex.Replace(sFieldValues, "\\bAND\\b", " ").Replace("(", "").Replace(")", "");
                string[] searchStr = WhiteSpaceToToken(sFieldValues, "%").Split('%');

                List<string> sClauseList = new List<string>();
                foreach (string s in searchStr)
                {
                    foreach (string singlevalue in s.Split('\\'))
                    {
                        string val = singlevalue;
                        string comparsion = " LIKE ";

                        if (val.Length > 0)
                        {
                            if (val.StartsWith("-") == true && val.Length > 1)
                            {
                                comparsion = " Not LIKE ";
                                val = val.Substring(1);
                            }

                            sClauseList.Add(multiFieldSql(srcFieldName, comparsion + "'%" + val + "%'"));
                        }
                    }
                }

                filter.Add("(" + string.Join(" AND ", sClauseList.ToArray()) + ")");
            }


            return filter;
        }


        /// <summary>
        /// Builds one grouped clause from an OR-separated value: positive terms are ORed, minus
        /// terms are ANDed as Not Like, and the two groups are joined with And.
        /// </summary>
        public string CreateORList(string sFieldValues, string srcFieldName)
        {
            // Puts OR before every " -" so each minus term becomes its own part, then collapses
            // the doubled OR this creates where OR was already present.
            sFieldValues = sFieldValues.Replace(" -", " OR -").Replace(" OR OR -", " OR -");
            string sArray = " (", eArray = " (";
            string[] sArray1 = System.Text.RegularExpressions.Regex.Split(sFieldValues, " OR ");
            // For field cat and value "kick OR snare -hat", the parts kick, snare and -hat give
            // (category Like kick OR category Like snare) And (category Not Like hat), with each
            // column wrapped in ifnull.
            if (sArray1.Length >= 2)
            {
                foreach (string phrase in sArray1)
                {
                    string q = phrase.Trim().Replace("(", "").Replace(")", "");
                    if (q.Length > 0 && q.StartsWith("-"))
                    {
                        // Both strings start as " (", so removing parentheses and trimming shows
                        // whether any condition has been appended yet.
                        if (eArray.Replace("(", "").Trim() != "")
                        {
                            eArray = eArray + " AND " + multiFieldSql(srcFieldName, " Not Like '%" + q.Substring(1) + "%' ");
                        }
                        else
                        {
                            eArray = eArray + multiFieldSql(srcFieldName, " Not Like '%" + q.Substring(1) + "%' ");
                        }
                    }
                    else if (sArray.Replace("(", "").Trim() != "")
                    {
                        sArray = sArray + " OR " + multiFieldSql(srcFieldName, " Like '%" + q + "%' ");
                    }
                    else
                    {
                        sArray = sArray + multiFieldSql(srcFieldName, " Like '%" + q + "%' ");
                    }
                }
                if (sArray.Replace("(", "").Trim() != "")
                {
                    sArray = sArray + ")";
                }
                else
                {
                    sArray = "";
                }
                if (eArray.Replace("(", "").Trim() != "")
                {
                    eArray = eArray + ")";
                }
                else
                {
                    eArray = "";
                }
                // When both groups are present they are joined with And; when only exclusions
                // exist, the exclusion group stands alone as the result.
                if (sArray != "" && eArray != "")
                {
                    sArray = sArray + " And " + eArray;
                }
                if (sArray == "" && eArray != "")
                {
                    sArray = eArray;
                }
            }
            else
            {
                // A single part yields one condition without grouping parentheses.
                string q = sFieldValues.Trim();
                if (q.Length > 0 && q.StartsWith("-"))
                {
                    sArray = multiFieldSql(srcFieldName, " Not Like '%" + q.Substring(1) + "%' ");
                }
                else
                {
                    sArray = multiFieldSql(srcFieldName, " Like '%" + q + "%' ");
                }

            }
            return sArray;
        }
        /// <summary>
        /// Replaces each space outside double quotes with sToken, then removes all double quotes.
        /// Each replacement swaps one character for the token, so a one-character token like "%"
        /// keeps the loop index aligned.
        /// </summary>
        private string WhiteSpaceToToken(string strSql, string sToken)
        {
            string tmpSql = strSql;
            bool isQuoted = false;
            for (int i = 0; i < tmpSql.Length; i++)
            {
                string sTmp = tmpSql.Substring(i, 1);
                if (sTmp == "\"")
                    isQuoted = !isQuoted;
                if (sTmp == " " && !isQuoted)
                {
                    tmpSql = tmpSql.Substring(0, i) + sToken + tmpSql.Substring(i + 1, tmpSql.Length - i - 1);
                }
            }
            return tmpSql.Replace("\"", "");
        }
        /// <summary>
        /// Applies one comparison to one column, or to each column of a plus-joined list. Each name
        /// is mapped through GetFullFieldName and bracketed.
        /// </summary>
        private string multiFieldSql(string sFields, string sLine)
        {
            string sql;
            // A name with no "+" after its first character is one column. Every name expands
            // through GetFullFieldName.
            if (sFields.IndexOf("+", 0) < 1)
            {
                // An underscore is a one-character wildcard in LIKE. Underscores in the comparison
                // are therefore escaped with a backslash, and an ESCAPE clause naming the
                // backslash is appended so they match literally.
                if (sLine.Contains("_"))
                    sql = "ifnull(" + BracketIdentifier(GetFullFieldName(sFields)) + ",'')" + (sLine.Replace("_", "\\_")) + " ESCAPE '\\' ";
                else
                    sql = "ifnull(" + BracketIdentifier(GetFullFieldName(sFields)) + ",'')" + sLine;
            }
            else
            {
                string[] TmpFields = sFields.Split('+');
                for (int i = 0; i < TmpFields.Length; i++)
                {
                    if (sLine.Contains("_"))
                        TmpFields[i] = "ifnull(" + BracketIdentifier(GetFullFieldName(TmpFields[i])) + ",'')" + (sLine.Replace("_", "\\_")) + " ESCAPE '\\' ";
                    else
                        TmpFields[i] = "ifnull(" + BracketIdentifier(GetFullFieldName(TmpFields[i])) + ",'')" + sLine;
                }

                // For a negative term the row must lack it in every column, so the parts are
                // ANDed; for a positive term any column is enough, so they are ORed.
                if (sLine.ToLower().Contains("not like"))
                {
                    sql = "(" + string.Join(" AND ", TmpFields) + ")";
                }
                else
                {
                    sql = "(" + string.Join(" OR ", TmpFields) + ")";
                }
            }
            return sql;
        }
        /// <summary>
        /// Wraps a column name in square brackets after removing any ] so the name cannot close the
        /// bracket early.
        /// </summary>
        private static string BracketIdentifier(string name)
        {
            return "[" + name.Replace("]", "") + "]";
        }
        /// <summary>
        /// Maps short field aliases, compared case-insensitively, to column names; any other name
        /// is returned unchanged in its original case.
        /// </summary>
        public string GetFullFieldName(string fname)
        {
            switch (fname.ToLower())
            {
                case ("desc"):
                    return "description";
                case ("fname"):
                    return "filename";
                case ("fold"):
                    return "folder";
                case ("dir"):
                    return "directory";
                case ("cat"):
                    return "category";
                case ("kwrds"):
                    return "keywords";
                default:
                    return fname;
            }
        }
    }
}
