/*
 * Builds a pair of SQL statements for searching the sound table: one that returns rows with an
 * optional LIMIT, and one that counts every matching row under the same WHERE. BuildQuery sorts
 * the caller's structured filters into membership lists and per-field SearchConditions, then turns
 * the memberships into id subqueries. ParseSearch splits the free-text search into include and
 * exclude expressions and turns the conditions into SQL fragments. BuildFinalFTSQuery puts text
 * terms into MATCH subqueries on the table it is given. BuildFinalSqlQuery expands them into LIKE
 * comparisons through ParseExpressionForDeepSearch and SplitByTopLevelOperator. IsPath and
 * GetFolderFromDriveId are separate path helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using elvezo.Helper;
using System.IO;
using elvezo.Model;

namespace elvezo.Database.Services
{
    /// <summary>
    /// Every member is static and nothing is kept between calls, so each query is built only from
    /// the arguments passed in.
    /// </summary>
    public class SearchParser
    {
        /// <summary>
        /// get esquito folder path
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private static string GetFolderFromDriveId(string folder)
        {
            // The drive list is read once and reused for both prefix forms below; the first drive
            // whose rewritten path exists wins.
            DriveInfo[] drives = DriveInfo.GetDrives();

                
            //<-1234:>::
            Match match = System.Text.RegularExpressions.Regex.Match(folder, @"<-?(\d+):?>:?:?");
            // Groups[0] is the whole matched token, not the digits in group 1. For
            // "<-1234>::\Sounds\Rain" the token is "<-1234>::", and the Replace below removes it
            // together with the following backslash.
            if (match.Success && match.Groups.Count > 1)
            {
                string driveId = match.Groups[0].Value;
                foreach (DriveInfo drive in drives)
                {
                    // Trace for drive "C:\": "<-1234>::\Sounds\Rain" becomes "C:\Sounds\Rain",
                    // which is returned only if that folder or file exists.
                    String findPath = folder.Replace(driveId + "\\", drive.Name); // path without <1234>::
                    if (Directory.Exists(findPath) || System.IO.File.Exists(findPath))
                        return findPath;

                }
            }

            //<volume name>
            Match match2 = System.Text.RegularExpressions.Regex.Match(folder, @"<([a-zA-Z\s]+)>");//drive id

            // A bracketed name made only of letters and whitespace, such as "<Sound Library>", is
            // handled the same way: the brackets and the following backslash are replaced by each
            // drive's root in turn.
            if (match2.Success && match2.Groups.Count > 1)
            {
                string volumnName = match2.Groups[0].Value; // volumn name
                foreach (DriveInfo drive in drives)
                {
                    String findPath = folder.Replace(volumnName + "\\", drive.Name); // path without volumn name
                    if (Directory.Exists(findPath) || System.IO.File.Exists(findPath))
                        return findPath;

                }
            }
            // An empty string means that neither prefix form matched or that no drive produced an
            // existing path.
            return "";

        }

        /// <summary>
        /// Only the first searchFieldValuePairs entry supplies the search text, while the keys of
        /// all entries name the columns to search. A limit of 0 produces no LIMIT clause. isFTS
        /// chooses between MATCH queries on v_sound and LIKE queries on sound.
        /// </summary>
        public static (string sqlWithLimits, string sqlWithOutLimits) BuildQuery(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, int limit, bool isFTS = true)
        {
            var excludeImports = new List<string>(); //exclude sounds that belongs to Exclude imports
            var includeImports = new List<string>(); //include sounds that belongs to imports
            var excludeCloudPacks = new List<string>(); //Exclude sounds that belongs to CloudPcks
            var includeCloudPacks = new List<string>(); //include sounds that belongs to CloudPcks
            var excludeGroups = new List<string>(); //Exclude sounds that belongs to Groups
            var includeGroups = new List<string>(); //include sounds that belongs to Groups

            var sounds = new List<string>();//id in sounds
            var categories = new List<string>(); //category is in
            var subcategories = new List<string>(); //subcategory in
            var conditions = new List<SearchCondition>();

            //filter by extra conditions
            foreach (var extraFieldValuePair in extraFieldValuePairs)
            {
                var field = extraFieldValuePair.Key;
                var value = extraFieldValuePair.Value;

                // An entry with an empty value is dropped entirely, so its condition never reaches
                // the query, whatever operator it carries.
                if (!string.IsNullOrEmpty(value.Value))
                {
                    if (field == "category")
                    {
                        // Several category entries may be collected, but only the first one is
                        // turned into SQL further down; the same holds for subcategory.
                        categories.Add(value.Value);
                    }
                    else if (field == "subcategory")
                    {
                        subcategories.Add(value.Value);
                    }
                    else if (field == "collection")
                    {
                        // A collection value is a "::"-separated list of file paths. For example,
                        // "a.wav::b.wav" adds two entries, and empty segments are skipped.
                        var collections = value.Value.Split("::", StringSplitOptions.RemoveEmptyEntries);
                        foreach (var co in collections)
                            sounds.Add(co);

                    }
                    else if (field == "import")
                    {
                        // A leading "-" marks the entry as an exclusion and is stripped before the
                        // value is stored; cloud packs and groups follow the same rule.
                        if (value.Value.StartsWith("-"))
                            excludeImports.Add(value.Value.Substring(1));
                        else
                            includeImports.Add(value.Value);
                    }
                    else if (field == "cloudpack")
                    {
                        if (value.Value.StartsWith("-"))
                            excludeCloudPacks.Add(value.Value.Substring(1));
                        else
                            includeCloudPacks.Add(value.Value);
                    }

                    else if (field == "group")
                    {
                        if (value.Value.StartsWith("-"))
                            excludeGroups.Add(value.Value.Substring(1));
                        else
                            includeGroups.Add(value.Value);
                    }
                    else
                    {
                        // A trailing separator is trimmed so that "C:\Sounds\" and "C:\Sounds"
                        // give the same pattern. Only the separator native to the current OS is
                        // removed.
                        if (field == "folder" || field == "path")
                        {
                            if (Utils.IsMacOS())
                            {
                                if (value.Value.EndsWith("/"))
                                    value.Value = value.Value.Substring(0, value.Value.Length - 1);
                            }
                            else
                            {

                                if (value.Value.EndsWith("\\"))
                                    value.Value = value.Value.Substring(0, value.Value.Length - 1);
                            }
                            // Path.PathSeparator is the path-list separator (';' on Windows, ':'
                            // on Unix-like systems), not the directory separator. A folder or path
                            // condition with no operator, or whose value contains that character,
                            // is set to "starts with".
                            if (value.Condition == "" || value.Value.Contains(System.IO.Path.PathSeparator))//if not provided then use startswith for folder
                                value.Condition = "starts with";
                        }

                        // Any other field with no operator defaults to "contains".
                        if (value.Condition == "")
                            value.Condition = "contains";

                        // Single quotes are doubled here, and the later stages put Value between
                        // quotes without escaping it again.
                        conditions.Add(new SearchCondition()
                        {
                            Field = field,
                            Condition = value.Condition,
                            Value = value.Value.Replace("'", "''")
                        });

                    }
                }


            }
            // Every entry is a parenthesised id subquery, and the entries are joined with AND
            // before they are passed to the final builders.
            var extraWhereConditions = new List<string>(); //extra subquery
                                                           //sounds
            if (sounds.Count > 0)
            {
                // Each collection path is escaped and quoted on its own, so the list can go
                // straight into an IN (...) clause.
                var cids = new List<string>();
                foreach (string id in sounds)
                {
                    var cid = id.Replace("'", "''");
                    cids.Add("'" + cid + "'");
                }
                var soundStr = string.Join(", ", cids);
                // On macOS the paths are compared with the path column; elsewhere they are
                // compared with folder and filename joined, as the following comment explains.
                if (Utils.IsMacOS())
                    extraWhereConditions.Add("(id in (select id from sound where path IN (" + soundStr + ")))");
                else
                    // The folder and file name are joined with this system's separator, the form the
                    // collection's file paths take.
                    extraWhereConditions.Add("(id in (select id from sound where folder || '" + System.IO.Path.DirectorySeparatorChar + "' || filename IN (" + soundStr + ")))");
            }

            // The excluded group values are not put into the SQL. Any group exclusion removes
            // every sound that belongs to a group with isDimmed=1, and the import exclusion below
            // works the same way.
            if (excludeGroups.Count > 0)
            {
                extraWhereConditions.Add("(id not in (select idSound from groups_sound where idGroup IN (select idGroup from groups where isDimmed=1)))");
            }

            if (excludeImports.Count > 0)
            {
                extraWhereConditions.Add("(id not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1)))");
            }

            if (excludeCloudPacks.Count > 0)
            {
                // Cloud-pack exclusions, unlike groups and imports, use the given ids, formatted
                // by ToSqlIdList.
                extraWhereConditions.Add("(id not in (select idSound from cloudpacks_sound where idCloudPack IN (" + ToSqlIdList(excludeCloudPacks) + ")))");
            }



            if (includeGroups != null && includeGroups.Count > 0)
            {
                // Each include list becomes a membership subquery on its link table. All of them
                // are ANDed, so a sound must satisfy every include filter that was given.
                extraWhereConditions.Add("(id in (select idSound from groups_sound where idGroup IN (" + ToSqlIdList(includeGroups) + ")))");
            }
            if (includeImports.Count > 0)
            {
                extraWhereConditions.Add("(id in (select idSound from imports_sound where idImport IN (" + ToSqlIdList(includeImports) + ")))");
            }
            if (includeCloudPacks.Count > 0)
            {
                extraWhereConditions.Add("(id in (select idSound from cloudpacks_sound where idCloudPack IN (" + ToSqlIdList(includeCloudPacks) + ")))");
            }
            //category and subcategory
            if (categories.Count > 0)
            {
                // A category value that contains quote characters is read as a list and matched
                // exactly with IN. For example, "'Rain',\"Wind\"" becomes IN ('Rain','Wind'). Any
                // other value is matched as a substring with LIKE '%value%'.
                string scategories = categories[0];
                if (scategories.Contains("\"") || scategories.Contains("'"))
                {
                    extraWhereConditions.Add("(id in (select id from sound where category IN (" + ToSqlStringList(scategories) + ")))");
                }
                else
                {
                    // The category text was not escaped in the first loop, so its quotes are
                    // doubled here before it goes into the LIKE literal.
                    var cat = scategories.Replace("'", "''");
                    extraWhereConditions.Add("(id in (select id from sound where category LIKE '%" + cat + "%'))");

                }
            }

            if (subcategories.Count > 0)
            {
                string ssubcategories = subcategories[0];

                // Subcategories follow the same rule as categories: quoted values become an exact
                // IN list, and unquoted values become a substring LIKE.
                if (ssubcategories.Contains("\"") || ssubcategories.Contains("'"))
                {
                    extraWhereConditions.Add("(id in (select id from sound where subcategory IN (" + ToSqlStringList(ssubcategories) + ")))");
                }
                else
                {
                    var subcat = ssubcategories.Replace("'", "''");
                    extraWhereConditions.Add("(id in (select id from sound where subcategory LIKE '%" + subcat + "%'))");
                }
            }

            //build query Fragment
            string innerSql = "";
            string countSql = "";
            // The search text has its quotes doubled before parsing, and an empty string is used
            // when there are no search pairs. The same SearchClause then goes to whichever builder
            // isFTS selects, along with the membership subqueries joined by AND.
            var clause = SearchParser.ParseSearch((searchFieldValuePairs.Count() > 0? searchFieldValuePairs[0].Value : "").Replace("'", "''"), conditions, isFTS);
            //if isFTS then contruc the queru for FTS table
            if (isFTS)
            {
              (innerSql, countSql) = SearchParser.BuildFinalFTSQuery("v_sound",
                searchFieldValuePairs.Select(x => x.Key).ToList(), limit, clause, string.Join(" AND ", extraWhereConditions));
            }
            else //otherwise use traditionnal method to create WHere clause
            {
               
               (innerSql, countSql) = SearchParser.BuildFinalSqlQuery("sound",
                searchFieldValuePairs.Select(x => x.Key).ToList(), limit, clause, string.Join(" AND ", extraWhereConditions));
            }
            //build the whole sql string
            return (innerSql, countSql);
        }

        /// <summary>
        /// For example, O'Hara becomes 'O''Hara'.
        /// </summary>
        private static string QuoteSqlString(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Each entry may itself be a comma-separated list. Parts that parse as integers under the
        /// invariant culture are emitted bare, other parts are quoted, and blank parts are skipped.
        /// For example, the entries "3, 7" and "abc" give 3,7,'abc'.
        /// </summary>
        private static string ToSqlIdList(IEnumerable<string> ids)
        {
            var items = new List<string>();
            foreach (var entry in ids)
            {
                foreach (var part in entry.Split(','))
                {
                    var id = part.Trim();
                    if (id.Length == 0) continue;
                    items.Add(long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                        ? n.ToString(CultureInfo.InvariantCulture)
                        : QuoteSqlString(id));
                }
            }
            // If every part is blank, the result is an empty string.
            return string.Join(",", items);
        }

        private static string ToSqlStringList(string list)
        {
            var items = new List<string>();
            // The three alternatives are a single-quoted item with '' as an escaped quote, a
            // double-quoted item with "" as an escaped quote, and a bare run that has no comma or
            // quote. Commas are never matched, so they only separate items.
            foreach (Match m in Regex.Matches(list, @"'((?:[^']|'')*)'|""((?:[^""]|"""")*)""|([^,'""]+)"))
            {
                // Each item is unescaped from its own quoting and then requoted in SQL form. For
                // example, 'O''Brien', "Big ""Hit""", plain gives 'O''Brien','Big "Hit"','plain'.
                if (m.Groups[1].Success)
                    items.Add(QuoteSqlString(m.Groups[1].Value.Replace("''", "'")));
                else if (m.Groups[2].Success)
                    items.Add(QuoteSqlString(m.Groups[2].Value.Replace("\"\"", "\"")));
                else if (m.Groups[3].Value.Trim().Length > 0)
                    items.Add(QuoteSqlString(m.Groups[3].Value.Trim()));
            }
            return string.Join(",", items);
        }

        /// <summary>
        /// Builds a plain LIKE-based query on the sound table. Include terms go through
        /// ParseExpressionForDeepSearch, each exclude term must be absent from every search column,
        /// structured conditions are ANDed, and extraSubQuery is added to the WHERE as one more AND
        /// term.
        /// </summary>
        public static (string sqlWithLimits, string sqlWithOutLimits) BuildFinalSqlQuery(
            string tableName,
            List<string> searchColumns, int limits,
            SearchClause clause,
            string extraSubQuery)
        {
            var whereClauses = new List<string>();

            // Handle Include
            if (!string.IsNullOrWhiteSpace(clause.Include) || !string.IsNullOrWhiteSpace(clause.Exclude))
            {
                var includeExcludeClauses = new List<string>();
                string body = "";
                if (!string.IsNullOrWhiteSpace(clause.Include))
                {
                    // The include expression is expanded recursively, and each word is tested with
                    // LIKE '%word%' against every search column, combined with OR.
                    string exp = ParseExpressionForDeepSearch(clause.Include, searchColumns.ToArray(), "contains");
                    includeExcludeClauses.Add($"({exp})"); 
                }
                if (!string.IsNullOrWhiteSpace(clause.Exclude))
                {
                    // ParseSearchQuery joins exclude terms with " OR ", and this splits them back.
                    // For columns [description, filename] and exclude "wind OR rain", the result
                    // is (description NOT LIKE '%wind%' AND filename NOT LIKE '%wind%') AND (the
                    // same for rain). A sound is therefore dropped if any exclude term appears in
                    // any column.
                    var andExcludes = clause.Exclude.Split(" OR ", StringSplitOptions.RemoveEmptyEntries);
                    for(int i=0;i<andExcludes.Length;i++)
                    {
                        var word = andExcludes[i];
                        string s = string.Join(" AND ", searchColumns.Select(col => $"{col} NOT LIKE '%{word.Replace("*","")}%'"));
                        includeExcludeClauses.Add($"({s})");
                    }
                    
                }
                // The include part and every exclude group are ANDed into one WHERE term.
                body = string.Join(" AND ", includeExcludeClauses);
                whereClauses.Add(body);
            }

            // Handle Extra structured conditions
            if (clause.ExtraConditions.Count > 0)
            {
                // The structured conditions are appended unchanged and ANDed with the text part.
                whereClauses.AddRange(clause.ExtraConditions);
            }

            //add extra where conditions
            string combinedWhere = string.Join(" AND ", whereClauses);
            string body2 = "";
            if (!string.IsNullOrEmpty(combinedWhere))
            {
                body2 = $"{combinedWhere}" ;
            }

            // The select list replaces empty or null numeric columns with defaults: 0 for
            // bit_depth, channels, sample_rate, sync_point and timecode, 3 for rating, and -1 for
            // is_split. Readers of the result get numbers rather than blanks. The FTS builder uses
            // the same list.
            var final = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,-1) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy FROM sound nolock ";
            // The count query receives the same WHERE as the row query but never a LIMIT, so it
            // reports the full number of matches.
            var finalCount = "SELECT count(id) as total_count FROM sound nolock ";
            var limitStr = $" LIMIT {limits}";
            if (limits == 0) limitStr = "";
            // There are four cases: no filter at all, only extraSubQuery, only text or conditions,
            // or both ANDed. The LIMIT always comes last.
            if (body2.Length == 0)
            {
                if (extraSubQuery.Length == 0)
                    final += limitStr;
                else
                {
                    final += " WHERE ("+ extraSubQuery+") " + limitStr;
                    finalCount += " WHERE (" + extraSubQuery + ")";

                }
            }
            else
            {
                if (extraSubQuery.Length == 0)
                {
                    final = final + " WHERE (" + body2 + ") " + limitStr;
                    finalCount = finalCount + " WHERE (" + body2 + ")";
                }
                else //add extraSubQuery
                {
                    final += $" WHERE ({body2}) AND ({extraSubQuery}) {limitStr}";
                    finalCount += $" WHERE ({body2}) AND ({extraSubQuery})";
                }
            }
            return (final, finalCount);
        }

        /// <summary>
        /// Builds a query on sound whose text filtering runs as MATCH subqueries on tableName. The
        /// resulting rowids are then compared with sound.id, so the query relies on that table's
        /// rowid equalling the sound id.
        /// </summary>
        public static (string sqlWithLimits, string sqlWithOutLimits) BuildFinalFTSQuery(
            string tableName,
            List<string> searchColumns,  int limits,
            SearchClause clause,
            string extraSubQuery)
        {
            var whereClauses = new List<string>();

            // Handle Include
            if (!string.IsNullOrWhiteSpace(clause.Include) || !string.IsNullOrWhiteSpace(clause.Exclude))
            {
                var includeExcludeClauses = new List<string>();
                string body = "";
                if (!string.IsNullOrWhiteSpace(clause.Include))
                {
                    // An include that contains "-" is made into one quoted phrase with a single
                    // trailing star after all stars are removed. The whole include string is
                    // wrapped, not just the hyphenated term. For example, "a* AND b-c*" becomes
                    // "\"a AND b-c\"*".
                    string includeClause = (clause.Include.Contains("-") ? "\"" + clause.Include.Replace("*", "") + "\"*" : clause.Include);
                    // A row matches when any search column matches the expression, because the
                    // per-column MATCH tests are ORed.
                    String includeBody = string.Join(" OR ", searchColumns.Select(col => $"{col} MATCH '{includeClause}'"));
                    includeExcludeClauses.Add($"(rowid IN (SELECT rowid FROM {tableName} WHERE {includeBody}))");
                }
                else
                {
                    // When only exclusions were given, a MATCH '*' subquery on every column stands
                    // in for the include side, so the NOT IN below is ANDed with it.
                    String includeBody = string.Join(" OR ", searchColumns.Select(col => $"{col} MATCH '*'"));
                    includeExcludeClauses.Add($"(rowid IN (SELECT rowid FROM {tableName} WHERE {includeBody}))");
                }
                if (!string.IsNullOrWhiteSpace(clause.Exclude))
                {
                    // Excludes get the same hyphen-to-phrase rewrite as includes, and their
                    // matching rowids are removed with NOT IN.
                    string excludeClause = (clause.Exclude.Contains("-") ? "\"" + clause.Exclude.Replace("*", "") + "\"*" : clause.Exclude);
                    var excludeBody = string.Join(" OR ", searchColumns.Select(col => $"{col} MATCH '{excludeClause}'"));
                    includeExcludeClauses.Add($"(rowid NOT IN (SELECT rowid FROM {tableName} WHERE {excludeBody}))");
                }
                body = string.Join(" AND ", includeExcludeClauses);
                whereClauses.Add(body);
            }


            //separate match conditions from the rest
            var regularConditions = new List<string>();
            // Conditions built by the FTS branches of the starts with, contains and has exactly
            // helpers contain " MATCH ", so they must run inside the tableName subquery.
            // Comparisons and LIKE conditions, including the ends with, has either, folder, path
            // and sample_rate prefix conditions, stay in the outer WHERE on sound.
            var conditionWithMatch= new List<string>();
            foreach (var ex in clause.ExtraConditions)
            {
                if (ex.Contains(" MATCH "))
                    conditionWithMatch.Add(ex);
                else
                    regularConditions.Add(ex);
            }

            // Handle Extra structured conditions
            if (conditionWithMatch.Count > 0)
            {
                whereClauses.AddRange(conditionWithMatch);
            }

            //add extra where conditions
            string combinedWhere = string.Join(" AND ", whereClauses);
            string body2 = "";
            if (!string.IsNullOrEmpty(combinedWhere))
            {
                // The include or exclude rowid filters and the MATCH conditions are ANDed into one
                // rowid subquery on tableName.
                body2 = @$"SELECT rowid FROM " + tableName + " WHERE " + combinedWhere ;
            }

            var final = @$"SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,-1) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy FROM sound nolock ";
            var finalCount = "SELECT count(id) as total_count FROM sound nolock ";
            var limitStr = $" LIMIT {limits}";
            if (limits == 0) limitStr = "";

            // The outer filters are the regular conditions, ANDed and bracketed as one group,
            // followed by extraSubQuery.
            var whereParts = new List<string>();

            if (regularConditions.Count > 0)
                whereParts.Add("(" + string.Join(" AND ", regularConditions) + ")");

            if (!string.IsNullOrEmpty(extraSubQuery))
                whereParts.Add("(" + extraSubQuery + ")");

            var finalWhere = string.Join(" AND ", whereParts);

            // The four cases match the plain builder: nothing, only outer filters, only the rowid
            // subquery, or both ANDed. The count query mirrors each case without the LIMIT.
            if (body2.Length == 0)
            {
                if (string.IsNullOrEmpty(finalWhere))
                {
                    final += limitStr;
                }
                else
                {
                    final += " WHERE " + finalWhere + " " + limitStr;
                    finalCount += " WHERE " + finalWhere;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(finalWhere))
                {
                    final += " WHERE id in (" + body2 + ") " + limitStr;
                    finalCount += " WHERE id in (" + body2 + ")";
                }
                else
                {
                    final += $" WHERE (id in ({body2})) AND {finalWhere} {limitStr}";
                    finalCount += " WHERE (id in (" + body2 + ")) AND " + finalWhere;
                }
            }

            return (final, finalCount);


        }

        /// <summary>
        /// The text search and the structured conditions are converted separately, and isFTS
        /// decides whether stars and MATCH are produced in each half.
        /// </summary>
        public static SearchClause ParseSearch(string mainSearchWord, List<SearchCondition> conditions, bool isFTS)
        {

            var (include, exclude) = ParseSearchQuery(mainSearchWord, isFTS);
            List<string> extraSql = ConvertSearchConditionsToSql(conditions, isFTS);
            var filter = new SearchClause(include, exclude, extraSql);
            return filter;

        }

        private static (string include, string exclude) ParseSearchQuery(string input, bool isFTS)
        {
            // All three OR spellings are normalised to a standalone "||" token so that the
            // tokenizer below sees it as a separate word. \bOR\b is case-sensitive, so a lowercase
            // "or" stays an ordinary search word.
            input = Regex.Replace(input, @"\|\|", " || "); // normalize || (no space globally)
            input = Regex.Replace(input, @"\bOR\b", " || "); // the OR keyword, not the letters inside a word such as FLOOR
            // The lookarounds match only a lone pipe, so a "||" already padded on the line above
            // is left alone.
            input = Regex.Replace(input, @"(?<!\|)\|(?!\|)", " || "); // normalize || (no space globally)

            // A token is either a double-quoted phrase, kept with its quotes, or a run of
            // non-whitespace. For example, rain "heavy wind" -thunder | storm gives rain, "heavy
            // wind", -thunder, ||, storm.
            var tokens = Regex.Matches(input, @"""[^""]+""|[^\s]+")
                              .Select(m => m.Value)
                              .ToList();

            var includeParts = new List<string>();
            var excludeParts = new List<string>();
            var currentGroup = new List<string>();

            // Turns the pending OR group into one include part. In FTS mode each unquoted word
            // gets a trailing star for prefix matching, and a group of several words becomes "(a
            // OR b)".
            var flushGroup = new Action(() =>
            {
                if (currentGroup.Count == 0) return;

                if (currentGroup.Count == 1)
                {
                    // Add wildcard if unquoted
                    string token = currentGroup[0];
                    if (!(token.StartsWith("\"") && token.EndsWith("\""))) //if it's not quoted  
                    {
                        token = isFTS ? token + "*" : token;
                    }
                    includeParts.Add(token);
                }
                else
                {
                    // Apply wildcards to unquoted ones in group
                    var adjusted = currentGroup.Select(t =>
                        !(t.StartsWith("\"") && t.EndsWith("\"")) ? (isFTS? t + "*" : t) : t
                    );

                    includeParts.Add("(" + string.Join(" OR ", adjusted) + ")");
                }

                currentGroup.Clear();
            });

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                // A "||" token only stops the previous word from being flushed, which keeps that
                // word in the current group.
                if (token == "||") continue; //skip OR keyword, we already know next item is an OR

                // An exclude token ends any pending OR group. A quoted exclude such as -"heavy
                // rain" keeps its quotes and gets no star.
                bool isExclude = token.StartsWith("-");
                string actualToken = isExclude ? token[1..] : token;

                if (isExclude)
                {
                    flushGroup(); // flush pending includes
                    if (actualToken.StartsWith("\"") && actualToken.EndsWith("\""))
                        excludeParts.Add(actualToken); // quoted, no *
                    else
                        excludeParts.Add(isFTS? actualToken + "*" : actualToken); // add * for unquoted
                }
                else
                {
                    currentGroup.Add(actualToken);

                    // Look ahead: if next token is not ||, flush
                    if (i + 1 >= tokens.Count || tokens[i + 1] != "||")
                    {
                        flushGroup();
                    }
                }
            }


            flushGroup(); // final flush if anything left

            // For the tokens traced above in FTS mode, include is rain* AND "heavy wind" AND
            // storm* and exclude is thunder*. The "|" after an exclusion groups nothing.
            string include = string.Join(" AND ", includeParts);
            string exclude = excludeParts.Count > 0 
                ? string.Join(" OR ", excludeParts) 
                : "";

            return (include, exclude);
        }

        /// <summary>
        /// Gets a bool value to check if the input string is a path. 
        /// </summary>
        /// <param name="input">the input vlue which we want to test if it's a path</param>
        /// <param name="allowRelative">if the type of path should be relative or not</param>
        /// <returns></returns>
        public static bool IsPath(string input, bool allowRelative = true)
        {
            // The checks run in order, and the first pattern that matches returns true.
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Leading and trailing whitespace is ignored. For example, " C:\x" is treated like
            // "C:\x".
            input = input.Trim();

            // Windows absolute: C:\ or C:/
            if (Regex.IsMatch(input, @"^[a-zA-Z]:[\\/]", RegexOptions.Compiled))
                return true;

            //esquito drive
            if (Regex.IsMatch(input, @"<-\d+>::\\(?:[\w\\]+)", RegexOptions.Compiled))
                return true;

            // UNC path: \\server\share
            if (Regex.IsMatch(input, @"^\\\\[^\\]+\\[^\\]+", RegexOptions.Compiled))
                return true;

            // Unix absolute: /foo/bar
            if (input.StartsWith("/"))
                return true;

            // Relative path with folder separators
            if (allowRelative)
            {
                // With allowRelative, "a/b" and ".hidden" count as paths, but a bare word such as
                // "rain" does not.
                if (input.StartsWith(".") || input.Contains("/") || input.Contains("\\"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Converts the given search conditions into structured SQL search clauseuerying for the `sound` table columns.
        /// </summary>
        /// <param name="conditions">A list of <see cref="SearchCondition"/> objects defining filters to apply.</param>
        /// <returns>
        /// A list of SQL search condition starings that can be combined in a `WHERE` clause to filter audio search
        /// </returns>
        private static List<string> ConvertSearchConditionsToSql(List<SearchCondition> conditions, bool isFTS)
        {
            // Build WHERE clause from conditions
            List<string> allClauses = new List<string>();
            // Folder, path and sample_rate prefix conditions are collected here rather than in
            // allClauses, and at the end they are ORed together into one bracketed group.
            List<string> pathConditions = new List<string>();
            
            foreach (var condition in conditions)
            {
                var field = condition.Field;
                // The operator is lowercased, so the names compared below must be written in
                // lowercase.
                var op = condition.Condition.ToLower();
                string value = condition.Value;

                //convert length to seconds
                if (field == "length" && value.Contains(":"))
                {
                    // The length is converted to seconds: "2:30" gives 150 and "1:02:03" gives
                    // 3723. If any part fails to parse, or there are other counts of colons, the
                    // text is left as it was.
                    var parts = value.Split(':');
                    if (parts.Length == 2) // MM:SS
                    {
                        if (int.TryParse(parts[0],out var mins) && int.TryParse(parts[1],out var secs))
                        {
                            var vv = ((mins) * 60 + secs);
                            value = vv.ToString();
                        }
                    }
                    else if(parts.Length==3) // HH:MM:SS
                    {
                        if (int.TryParse(parts[0], out var hour) && int.TryParse(parts[1], out var mins) && int.TryParse(parts[2], out var secs))
                        {
                            var vv = ((hour) * 3600 + mins*60+secs );
                            value = vv.ToString();
                        }
                    }
                }

                //sample_rate do exact matching
                if (field == "sample_rate" && op == "=")
                {
                    // A sample_rate equality becomes a prefix test. For example, = 48 becomes LIKE
                    // '48%', which matches 48000.
                    op = "starts with";
                }

                string clause = "";

                switch (field)
                {
                    // For folder and path the operator is not used: the value is always matched as
                    // a substring.
                    case "folder":
                    case "path":
                        // Add special handling for path
                        pathConditions.Add($"{field} LIKE '%{value}%'");
                        break;
                    // A sample_rate with any operator other than a comparison becomes LIKE
                    // 'value%' and joins the OR group of path conditions.
                    case "sample_rate" when op is not (">" or "<" or ">=" or "<="):
                        pathConditions.Add($"{field} LIKE '{value}%'");
                        break;
                    default:
                        switch (op)
                        {
                            case ">":
                            case "<":
                            case "=":
                            case ">=":
                            case "<=":
                                // A value that parses as a number under the invariant culture is
                                // emitted bare, as in bpm = 120. Anything else is quoted, as in
                                // type = 'wav'.
                                clause = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                                    ? $"{field} {op} {value}"
                                    : $"{field} {op} '{value}'";
                                break;
                            case "starts with":
                                clause = GetStartWithsQuery(field,value,isFTS);
                                break;
                            case "ends with":
                                clause = GetEndsWithsQuery(field, value, isFTS);
                                break;
                            case "contains":
                                clause = GetContainsQuery(field, value, isFTS);
                                break;
                            case "has either":
                                clause = GetHasEitherQuery(field, value, isFTS);
                                break;
                            case "has exactly":
                                clause = GetHasExactlyQuery(field, value, isFTS);
                                break;
                            default:
                                // BuildQuery replaces an empty operator with "contains", so only
                                // an operator name not listed above reaches this exception.
                                throw new Exception("Unknown condition: " + op);
                        }


                        allClauses.Add(clause);
                        break;
                }

            }

            //add path conditions as OR to each other
            if (pathConditions.Count > 0)
            {
                // For example, folder A and folder B give (folder LIKE '%A%' OR folder LIKE
                // '%B%'), so a sound in either folder matches.
                var pathSql = string.Join(" OR ", pathConditions);
                allClauses.Add($"({pathSql})");
            }


            return allClauses;
        }

        /// <summary>
        /// builds SQL expression for "starts with" condition
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string GetStartWithsQuery(string field,string value, bool isFTS)
        {  
            // The parsed include is used only on the non-FTS path. In FTS mode the raw value gets
            // one trailing star, so "rain" becomes category MATCH 'rain*'.
            var parsed = ParseSearchQuery(value, isFTS);
            var mainWord = parsed.include;
            var searchColumns = new List<string> { field };
            if (!isFTS)
                return ParseExpressionForDeepSearch(mainWord, searchColumns.ToArray(),"starts with");
            else
                return field+" MATCH '" + (value) + "*'";
        }

        /// <summary>
        /// builds SQL expression for "endswith" condition
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string GetEndsWithsQuery(string field, string value, bool isFTS)
        {
            // Ends with always produces LIKE, in FTS mode too, so its clause goes into the outer
            // WHERE of the FTS builder.
            var parsed = ParseSearchQuery(value, isFTS);
            var mainWord = parsed.include;
            // Stars added by the FTS parse are removed so that they do not appear inside the LIKE
            // pattern.
            mainWord = mainWord.Replace("*","");
            var searchColumns = new List<string> { field };
            return ParseExpressionForDeepSearch(mainWord, searchColumns.ToArray(), "ends with");
            
        }


        /// <summary>
        /// builds SQL expression for "contains" condition
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string GetContainsQuery(string field, string value,bool isFTS)
        {
            // In FTS mode the parsed expression keeps its stars inside parentheses. For example,
            // "rain wind" gives description MATCH '(rain* AND wind*)'.
            var parsed = ParseSearchQuery(value, isFTS);
            var mainWord = parsed.include;
            var searchColumns = new List<string> { field };
            if (!isFTS)
                return ParseExpressionForDeepSearch(mainWord, searchColumns.ToArray(), "contains");
            else
                return field + @" MATCH '(" + mainWord + ")'";
        }

        /// <summary>
        /// builds SQL expression for "hasEither" condition
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string GetHasEitherQuery(string field, string value, bool isFTS)
        {
            // The words OR only when the user writes | or OR. For example, "rain | wind" gives
            // ((field LIKE '%rain%') OR (field LIKE '%wind%')), while "rain wind" is ANDed.
            var parsed = ParseSearchQuery(value, isFTS);
            var mainWord = parsed.include;
            mainWord = mainWord.Replace("*", "");
            var searchColumns = new List<string> { field };
            return ParseExpressionForDeepSearch(mainWord, searchColumns.ToArray(), "has either");

        }

        /// <summary>
        /// builds SQL expression for "hasExactly" condition
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string GetHasExactlyQuery(string field, string value, bool isFTS)
        {
            // Without FTS each word must equal the whole column value. In FTS mode the stars are
            // removed, so MATCH tests whole tokens.
            var parsed = ParseSearchQuery(value, isFTS);
            var mainWord = parsed.include;
            var searchColumns = new List<string> { field };

            if (!isFTS)
                return ParseExpressionForDeepSearch(mainWord, searchColumns.ToArray(), "has exactly");
            else
                return field + @" MATCH '(" + mainWord.Replace("*","") + ")'";
        }

        private static string ParseExpressionForDeepSearch(string expr, string[] searchColumns, string op)
        {
            expr = expr.Trim();

            // The outer brackets are removed only when they enclose the whole expression. "(a OR
            // b)" becomes "a OR b", while "(a) AND (b)" is left for the AND split.
            if (expr.StartsWith("(") && expr.EndsWith(")") && SplitByTopLevelOperator(expr, "AND").Length == 1 && SplitByTopLevelOperator(expr, "OR").Length == 1)
            {
                return ParseExpressionForDeepSearch(expr.Substring(1, expr.Length - 2), searchColumns, op);
            }

            // The AND split is tried first, so AND is the outermost operator. For example, a AND b
            // OR c is read as a AND (b OR c).
            var andSplit = SplitByTopLevelOperator(expr, "AND");
            if (andSplit.Length > 1)
            {
                return "("+string.Join(" AND ", andSplit.Select(p => ParseExpressionForDeepSearch(p, searchColumns, op)))+")";
            }

            var orSplit = SplitByTopLevelOperator(expr, "OR");
            if (orSplit.Length > 1)
            {
                return "(" + string.Join(" OR ", orSplit.Select(p => ParseExpressionForDeepSearch(p, searchColumns, op)))+")";
            }


            //base condition
            var word = expr.Replace("*", "").Trim();

            string condition = "";
            // A quoted phrase is always matched as a substring with its quotes removed, whatever
            // the operator.
            if (word.StartsWith("\"") && word.EndsWith("\""))
            {
                word = word.Replace("\"", "");
                condition = "(" + string.Join(" OR ", searchColumns.Select(col => $"{col} LIKE '%{word}%'")) + ")";

            }
            else
            {
                switch (op)
                {
                    case "starts with":
                        condition = "(" + string.Join(" OR ", searchColumns.Select(col => $"{col} LIKE '{word}%'")) + ")";
                        break;
                    case "ends with":
                        condition = "(" + string.Join(" OR ", searchColumns.Select(col => $"{col} LIKE '%{word}'")) + ")";
                        break;
                    case "contains":
                        condition = "(" + string.Join(" OR ", searchColumns.Select(col => $"{col} LIKE '%{word}%'")) + ")";
                        break;
                    case "has either":
                        condition = "(" + string.Join(" OR ", searchColumns.Select(col => $"{col} LIKE '%{word}%'")) + ")";
                        break;
                    case "has exactly":
                        // Has exactly compares the whole column value with =, while the other
                        // operators use LIKE patterns.
                        condition = "(" + string.Join(" OR ", searchColumns.Select(col => $"{col} = '{word}'")) + ")";
                        break;
                    default:
                        throw new Exception("Unknown condition: " + op);
                }
            }

            return condition;
        }

        /// <summary>
        /// The input is split on single spaces, and bracket depth is counted per word. A split
        /// happens only at a word equal to op, compared case-sensitively, at depth 0. For example,
        /// "(a AND b) AND c" gives "(a AND b)" and "c".
        /// </summary>
        private static string[] SplitByTopLevelOperator(string input, string op)
        {
            List<string> parts = new List<string>();
            int depth = 0;
            int lastIndex = 0;
            string[] words = input.Split(' ');

            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                if (word.Contains("(")) depth += word.Count(c => c == '(');
                if (word.Contains(")")) depth -= word.Count(c => c == ')');

                if (depth == 0 && word == op)
                {
                    parts.Add(string.Join(" ", words.Skip(lastIndex).Take(i - lastIndex)));
                    lastIndex = i + 1;
                }
            }

            // The tail is always added, so input with no top-level op gives a one-element array
            // that holds the whole string.
            parts.Add(string.Join(" ", words.Skip(lastIndex)));
            return parts.ToArray();
        }
    }
}
