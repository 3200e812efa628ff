/*
 * Translates search input into full-text match fragments and numeric comparison fragments, kept in
 * two per-instance lists. CreateQuery drives it: plain search pairs go to the two-argument
 * AddSearchParam, conditioned pairs go to the three-argument one, and import and group values are
 * split off into include and exclude lists. Each AddSearchParam first checks
 * GeneralDataService.NumberFieldConditions to choose between a comparison and a column-filtered
 * phrase expression. A leading dash marks negation in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using elvezo.Model;

namespace elvezo.Database.QueryBuilder
{
    public class FTSQueryBuilder : QueryBuilder
    {
        /// <summary>
        /// Holds fragments like (field:(terms)). Nothing here clears this list or
        /// _numericFieldWhere, so fragments accumulate across calls on one instance.
        /// </summary>
        private List<string> _textFieldWhere;
        private List<string> _numericFieldWhere;
        public FTSQueryBuilder() : base()
        {
            _textFieldWhere = new List<string>();
            _numericFieldWhere = new List<string>();
        }

        /// <summary>
        /// value must be non-null, since Trim and StartsWith are called on it.
        /// </summary>
        public void AddSearchParam(string field, string value)
        {
            bool isNumber = GeneralDataService.NumberFieldConditions.Contains(field);
            if (isNumber)
            {
                // A dash turns equality into inequality and keeps the value as it is: field length
                // with value -5 gives length!=-5.
                if (value.StartsWith("-"))
                    _numericFieldWhere.Add($"{field}!={value}");
                else
                    _numericFieldWhere.Add($"{field}={value}");
            }
            else
            {
                var andTerms = new List<string>();
                // Spaces become AND and || becomes OR; || is collapsed first so its spaces get no
                // AND. Trace: ' drum || snare kick' becomes 'drum OR snare AND kick', which splits
                // into drum, OR, snare, AND, kick.
                value = value.Trim();
                value = value.Replace(" || ", "||");
                value = value.Replace(" ", " AND ");
                value = value.Replace("||", " OR ");

                var exceptTerms = new List<string>();
                var terms = value.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // Words become quoted prefix phrases (kick gives "kick"*), with a leading ( or
                // trailing ) kept outside the quotes. Operators are kept only after a term has
                // been collected, so '-a b' (terms -a, AND, b) drops the AND.
                foreach (var term in terms)
                {
                    // Dashed terms are appended last as NOT phrases, wherever they appeared in the
                    // input.
                    if (term.StartsWith("-"))
                    {
                        exceptTerms.Add(term);
                    }
                    else if (term.StartsWith("("))
                        andTerms.Add($"(\"{term.Substring(1)}\"*");
                    else if (term.EndsWith(")"))
                        andTerms.Add($"\"{term.Substring(0, term.Length - 1)}\"*)");
                    else if (term != "OR" && term != "AND")
                        andTerms.Add($"\"{term}\"*");
                    else if (andTerms.Count > 0)
                        andTerms.Add(term);
                }
                foreach (var term in exceptTerms)
                {
                    andTerms.Add($"NOT \"{term.Substring(1)}\"*");
                }
                string queryString = string.Join(" ", andTerms);
                // 'rain -thunder' joins to "rain"* AND NOT "thunder"*, which this turns into
                // "rain"* NOT "thunder"*.
                queryString = queryString.Replace(" AND NOT ", " NOT ");

                // A whitespace-only value leaves the string empty and adds no fragment.
                if (queryString.Length > 0)
                    _textFieldWhere.Add($"({field}:({queryString}))");
            }
        }

        /// <summary>
        /// Same translation, except that condition chooses the numeric operator and, for text,
        /// whether phrases are anchored.
        /// </summary>
        public void AddSearchParam(string field, string value, string condition)
        {
            bool isNumber = GeneralDataService.NumberFieldConditions.Contains(field);
            if (isNumber)
            {
                // A dash flips the operator and keeps the dash in the value: > with -5 gives
                // field<-5, and >= gives field<=-5. Conditions other than =, >, <, >= and <= add
                // nothing.
                var isNegative = value.StartsWith("-");
                if (condition == "=")
                {
                    if (isNegative)
                        _numericFieldWhere.Add($"{field}!={value}");
                    else
                        _numericFieldWhere.Add($"{field}={value}");
                }
                else if (condition == ">")
                {
                    if (isNegative)
                        _numericFieldWhere.Add($"{field}<{value}");
                    else
                        _numericFieldWhere.Add($"{field}>{value}");
                }
                else if (condition == "<")
                {
                    if (isNegative)
                        _numericFieldWhere.Add($"{field}>{value}");
                    else
                        _numericFieldWhere.Add($"{field}<{value}");
                }
                else if (condition == ">=")
                {
                    if (isNegative)
                        _numericFieldWhere.Add($"{field}<={value}");
                    else
                        _numericFieldWhere.Add($"{field}>={value}");
                }
                else if (condition == "<=")
                {
                    if (isNegative)
                        _numericFieldWhere.Add($"{field}>={value}");
                    else
                        _numericFieldWhere.Add($"{field}<={value}");
                }
            }
            else
            {
                var andTerms = new List<string>();
                value = value.Trim();
                value = value.Replace(" || ", "||");
                value = value.Replace(" ", " AND ");
                value = value.Replace("||", " OR ");

                var exceptTerms = new List<string>();
                var terms = value.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var term in terms)
                {
                    if (term.StartsWith("-"))
                    {
                        exceptTerms.Add(term);
                    }
                    else if (term.StartsWith("("))
                    {
                        // For "starts with", ^ ties each phrase to the start of the column in the
                        // match syntax; other conditions give plain prefix phrases. NOT phrases
                        // are never anchored.
                        if (condition == "starts with") andTerms.Add($"(^\"{term.Substring(1)}\"*");
                        else andTerms.Add($"(\"{term.Substring(1)}\"*");
                    }
                    else if (term.EndsWith(")"))
                    {
                        if (condition == "starts with") andTerms.Add($"^\"{term.Substring(0, term.Length - 1)}\"*)");
                        else andTerms.Add($"\"{term.Substring(0, term.Length - 1)}\"*)");
                    }
                    else if (term != "OR" && term != "AND")
                    {
                        if (condition == "starts with") andTerms.Add($"^\"{term}\"*");
                        else andTerms.Add($"\"{term}\"*");
                    }
                    else if (andTerms.Count > 0)
                    {
                        andTerms.Add(term);
                    }
                }
                foreach (var term in exceptTerms)
                {
                    andTerms.Add($"NOT \"{term.Substring(1)}\"*");
                }
                string queryString = string.Join(" ", andTerms);
                queryString = queryString.Replace(" AND NOT ", " NOT ");

                if (queryString.Length > 0)
                    _textFieldWhere.Add($"({field}:({queryString}))");
            }
        }

        public string CreateQuery(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] fieldValuePairs, long limit)
        {
            string limitString = "";
            // Only a positive limit yields a LIMIT clause.
            if (limit > 0)
                limitString = $"LIMIT {limit}";

            var importValues = new List<string>();
            var notImportValues = new List<string>();
            var groupValues = new List<string>();
            var notGroupValues = new List<string>();

            foreach (var fieldValuePair in searchFieldValuePairs)
            {
                // Empty values are skipped before reaching AddSearchParam.
                if (fieldValuePair.Value.Length > 0)
                    AddSearchParam(fieldValuePair.Key, fieldValuePair.Value);
            }

            foreach (var fieldValuePair in fieldValuePairs)
            {
                var fieldString = fieldValuePair.Key;
                var searchModel = fieldValuePair.Value;

                // import and group bypass the builder: a leading dash sends the value, minus the
                // dash, to the exclude list, so -Drums adds Drums to notGroupValues. Other keys
                // with non-empty values use the three-argument overload.
                if (fieldString == "import")
                {
                    if (searchModel.Value.StartsWith("-"))
                        notImportValues.Add(searchModel.Value.Substring(1));
                    else
                        importValues.Add(searchModel.Value);
                }
                else if (fieldString == "group")
                {
                    if (searchModel.Value.StartsWith("-"))
                        notGroupValues.Add(searchModel.Value.Substring(1));
                    else
                        groupValues.Add(searchModel.Value);
                }
                else if (searchModel.Value.Length > 0)
                AddSearchParam(fieldString, searchModel.Value, searchModel.Condition);
            }

            return "";
        }
    }
}
