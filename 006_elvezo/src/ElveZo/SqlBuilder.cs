/*
 * Builds the WHERE clause of a search query from user-typed terms, one field at a time. Each
 * AddSearchParam call turns a field name and a term string into LIKE and Not LIKE conditions and
 * appends them to the shared sqlString, after any earlier conditions. AddHideMeParam appends a
 * hide_me filter the same way. GetSearchParams returns the accumulated text after the WHERE
 * keyword, and ClearSearchParams starts a new query.
 */
using System;
using System.Text.RegularExpressions;

namespace ElveZo
{
    class SqlBuilder
    {
        /// <summary>
        /// Accumulated conditions without the WHERE keyword; empty means no filter.
        /// </summary>
        private string sqlString = "";

        public void ClearSearchParams()
        {
            sqlString = "";
        }

        public string GetSearchParams()
        {
            if (sqlString.Length > 0)
                return " WHERE " + sqlString;
            else
                return "";
        }

        public void AddSearchParam(string sFieldName, string sFieldValues, string sFieldBool)
        {
            // || becomes the spaced OR form that the branch test and CreateORList split on; only
            // upper-case OR with spaces counts, so a lower-case or stays an ordinary word.
            sFieldValues = sFieldValues.Replace("||", " OR "); // check keyword OR and OR short

            string sAllFields = "ALL";
            // This is an exact, case-sensitive match on the untrimmed name; ALL becomes a +
            // separated column list that multiFieldSql expands into one condition per column.
            if (string.Compare(sFieldName, sAllFields) == 0)
            {
                sFieldName = "description+folder+filename+type+sample_rate+bitrate+channels+date_added+cd_title+artist+category_short+category+index+comment+episode+frame_rate+group+library+location+project_name+rating+tape+scene+take+track_title+composer+designer+publisher+genre";
            }

            sFieldName = sFieldName.Trim();
            sFieldValues = sFieldValues.Trim();

            string lowerfieldname = sFieldName.ToLower();
            // Column names are the field name lower-cased with spaces as underscores, e.g. Track
            // Title becomes track_title.
            lowerfieldname = lowerfieldname.Replace(" ", "_");

            if (sFieldValues.Length == 0)
                return;

            if (sFieldValues.Contains(" OR "))
            {
                string sORList = "";
                // In the grouped form, splitting on the word AND gives one part per bracket group;
                // each part loses its brackets, becomes its own OR list, and the lists are joined
                // with AND.
                if (sFieldValues.Contains(")AND("))
                {
                    // eg.: Tag:((word OR word)AND(word OR word))
                    string[] arrFieldValues = Regex.Split(sFieldValues, @"\bAND\b");
                    for (int i = 0; i < arrFieldValues.Length; i++)
                    {
                        string addString = CreateORList(arrFieldValues[i].Replace("(", "").Replace(")", ""), lowerfieldname);
                        if (addString.Trim() != "")
                        {
                            if (sORList.Length > 0)
                                sORList += " AND " + addString;
                            else
                                sORList += addString;
                        }
                    }
                }
                else
                {
                    // eg.: Tag:word OR word OR word
                    sORList = CreateORList(sFieldValues, lowerfieldname);
                }

                // An OR expression is always joined to earlier conditions with AND, whatever
                // sFieldBool says.
                if (sqlString.Length > 0)
                    sqlString += " AND " + sORList;
                else
                    sqlString += sORList;

            }
            else
            {
                string currArgument;
                string searchCondition;

                // Without OR, the AND words and brackets are dropped, so the remaining words are
                // combined with sFieldBool instead.
                sFieldValues = Regex.Replace(sFieldValues, @"\bAND\b", " ").Replace("(", "").Replace(")", "");         // (word AND word)
                // Spaces outside double quotes become % separators, so a quoted phrase stays one
                // keyword.
                string sFieldValue = WhiteSpaceToToken(sFieldValues, "%");

                string[] arrArgs = sFieldValue.Split('%');
                foreach (string keyword in arrArgs)
                {
                    currArgument = keyword;
                    searchCondition = " LIKE ";

                    // Empty pieces left by repeated spaces are skipped.
                    if (currArgument.Length > 0)
                    {
                        // A leading minus negates the word, e.g. dog -cat with AND on field f
                        // gives [f] LIKE '%dog%' AND [f] Not LIKE '%cat%'; a lone minus is
                        // searched for literally.
                        if ((currArgument.Substring(0, 1) == "-") && (currArgument.Length > 1))
                        {
                            searchCondition = " Not LIKE ";
                            currArgument = keyword.Substring(1, keyword.Length - 1);
                        }

                        if (sqlString.Length > 0)
                            sqlString = sqlString + " " + sFieldBool + " " + multiFieldSql(lowerfieldname, searchCondition + "'%" + EscapeSqlValue(currArgument) + "%'");
                        else
                            sqlString = multiFieldSql(lowerfieldname, searchCondition + "'%" + EscapeSqlValue(currArgument) + "%'");
                    }
                }
            }
        }

        public string CreateORList(string sFieldValues, string srcFieldName)
        {
            // OR is put before each negated word so it splits off as its own term, and the doubled
            // OR that appears when the user already wrote OR -word is collapsed.
            sFieldValues = sFieldValues.Replace(" -", " OR -").Replace(" OR OR -", " OR -");
            string sOR = " (";
            string sNot = " (";

            string[] arrFieldValues = Regex.Split(sFieldValues, " OR ");
            if (arrFieldValues.Length >= 2)
            {
                foreach (string keyword in arrFieldValues)
                {
                    string keywordTrimmed = EscapeSqlValue(keyword.Trim());
                    if ((keywordTrimmed.Length > 0) && (keywordTrimmed.Substring(0, 1) == "-"))
                    {
                        // The test checks whether anything follows the opening bracket yet, to
                        // decide if a joiner is needed; negated terms are joined with AND and
                        // positive ones with OR.
                        if (sNot.Replace("(", "").Trim() != "")
                            sNot = sNot + " AND " + multiFieldSql(srcFieldName, " Not Like '%" + keywordTrimmed.Substring(1, keywordTrimmed.Length - 1) + "%' ");
                        else
                            sNot += multiFieldSql(srcFieldName, " Not Like '%" + keywordTrimmed.Substring(1, keywordTrimmed.Length - 1) + "%' ");
                    }
                    else
                    {
                        if (sOR.Replace("(", "").Trim() != "")
                            sOR = sOR + " OR " + multiFieldSql(srcFieldName, " Like '%" + keywordTrimmed + "%' ");
                        else
                            sOR += multiFieldSql(srcFieldName, " Like '%" + keywordTrimmed + "%' ");
                    }

                }
                // combine OR, NOT and OR AND NOT parts
                if (sOR.Replace("(", "").Trim() != "") sOR += ")";
                else sOR = "";

                if (sNot.Replace("(", "").Trim() != "") sNot += ")";
                else sNot = "";
                // e.g. a OR b -c yields (a condition OR b condition) And (Not c condition), each
                // one spread over the columns by multiFieldSql.
                if ((sOR != "") && (sNot != "")) sOR = sOR + " And " + sNot;
                if ((sOR == "") && (sNot != "")) sOR = sNot;
            }
            else
            {
                // A single term, including an empty one, becomes one condition; an empty term
                // gives Like '%%', which matches any non-null value.
                string keywordTrimmed = EscapeSqlValue(sFieldValues.Trim());
                if ((keywordTrimmed.Length > 0) && (keywordTrimmed.Substring(0, 1) == "-"))
                    sOR = multiFieldSql(srcFieldName, " Not Like '%" + keywordTrimmed.Substring(1, keywordTrimmed.Length - 1) + "%' ");
                else
                    sOR = multiFieldSql(srcFieldName, " Like '%" + keywordTrimmed + "%' ");
            }

            return sOR;
        }
        public void AddHideMeParam( int value )
        {
            // hide_me is compared with the number and is always joined with AND.
            sqlString += sqlString.Length > 0 ? " AND hide_me=" + value.ToString() : " hide_me=" + value.ToString();
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubling single quotes keeps a value such as it's inside its literal as 'it''s'.
            return value.Replace("'", "''");
        }

        private string WhiteSpaceToToken(string strSql, string sToken)
        {
            // replace contents in "" (f.e. Folder:")
            string strNew = strSql;
            bool replaceSpace = false;
            // The token replaces one character with one, so the length and the index i stay valid
            // as the loop edits the string; e.g. a "b c" d becomes a%b c%d once the quotes are
            // removed.
            for (int i = 0; i < strNew.Length; i++)
            {
                string singleChar = strNew.Substring(i, 1);
                if (singleChar == "\"")
                {
                    // switch replaceSpace
                    replaceSpace = !replaceSpace;
                }
                if ((singleChar == " ") && (!replaceSpace))
                {
                    strNew = strNew.Substring(0, i) + sToken + strNew.Substring(i + 1, strNew.Length - i - 1);
                }
            }
            return strNew.Replace("\"", "");
        }

        private string multiFieldSql(string sFields, string sLine)
        {
            int plusPos = sFields.IndexOf("+", 0);
            // No + after the first character means one column; a + at index 0 also lands here and
            // stays inside the bracketed name.
            if (plusPos < 1)
            {
                return "[" + sFields + "]" + sLine;
            }

            string[] splitFields = sFields.Split(new char[] { '+' });
            for (int i = 0; i < splitFields.Length; i++)
            {
                splitFields[i] = "[" + splitFields[i] + "]" + sLine;
            }

            // A negated condition must hold in every column, so the parts are ANDed, while a
            // positive one needs only one column, so they are ORed; e.g. a+b with Like '%x%' gives
            // ([a] Like '%x%' OR [b] Like '%x%').
            if (sLine.ToLower().Contains("not like"))
            {
                return "(" + string.Join(" AND ", splitFields) + ")";
            }
            else
            {
                return "(" + string.Join(" OR ", splitFields) + ")";
            }
        }
    }
}
