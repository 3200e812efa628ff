/*
 * Supplies autocomplete suggestions and thesaurus expansions for a search box, with TabState
 * choosing which saved search list is used. GetItems prefix-matches the typed text against one of
 * four saved search lists in settings and returns those matches. On tab 5 it also fills an out
 * list with synonym groups built by GetTheSaurusList. GetTheSaurusList looks each word up in the
 * built-in Thesaurus.xml and in an optional user thesaurus, wrapping each group in parentheses.
 * initXMLDocument must run before any lookup that reaches the built-in document, because xdoc is
 * only loaded there; the user document is loaded lazily when it is still missing.
 */
using ElveZo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ElveZo
{
    public class BingSuggestionProvider : IAutoCompleteDataProvider
    {
        /// <summary>
        /// Shared settings holding the saved search lists, the autocomplete and thesaurus switches
        /// and the disabled group ids.
        /// </summary>
        SettingsProgram settings;
        /// <summary>
        /// 1 to 4 make GetItems search Search1Values to Search4Values, and 5 searches Search1Values
        /// plus the thesaurus; any other value yields no suggestions.
        /// </summary>
        public int TabState;

        public BingSuggestionProvider(SettingsProgram setting,int n)
        {
            settings = setting;
            TabState = n;
            
        }

        /// <summary>
        /// Blocks the calling thread by spinning until the clock passes a deadline howLong plus one
        /// seconds ahead, so 2 waits about 3 seconds.
        /// </summary>
        void DelayBySec(int howLong)
        {
            DateTime t1 = DateTime.Now;
            t1.AddSeconds(1);
            DateTime end = DateTime.Now.AddSeconds(1).AddSeconds(howLong);
            do { } while (DateTime.Now < end);
        }

        /// <summary>
        /// Built-in thesaurus, assigned only by initXMLDocument.
        /// </summary>
        XDocument xdoc;
        /// <summary>
        /// Both initXMLDocument and GetTheSaurusList rebuild this path and fileName each time they
        /// look for the user thesaurus.
        /// </summary>
        public string mydoc = "";
        public string fileName = "";
        /// <summary>
        /// Stays null when ThesaurusUser.xml is absent, which makes every GetTheSaurusList call
        /// check for the file again.
        /// </summary>
        XDocument xUserdoc;
        /// <summary>
        /// Loads Thesaurus.xml from the working directory, which throws if it can't be read. It
        /// also loads ThesaurusUser.xml from Documents\ElveZo 3.x when that file exists.
        /// Otherwise it always returns true.
        /// </summary>
        public bool initXMLDocument()
        {
            xdoc = XDocument.Load("Thesaurus.xml");
            // Builds the path of ThesaurusUser.xml inside an "ElveZo 3.x" folder under the
            // Personal special folder.
            mydoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (!mydoc.EndsWith("\\")) mydoc += "\\";
            mydoc += "ElveZo 3.x";
            if (!mydoc.EndsWith("\\")) mydoc += "\\";
            fileName = mydoc + "\\ThesaurusUser.xml";
            if (File.Exists(fileName))
            {
                xUserdoc = XDocument.Load(fileName);
            }
            return true;
        }

        public IEnumerable<string> GetItems(string textPattern, out List<string> theSaurus)
        {
            // Assigned before the try, so the out parameter is set even when an exception makes
            // the method return null.
            theSaurus = new List<string>();
            // Collects words that found no synonyms, and negated words whose bare form is already
            // listed; they are moved into their own parentheses after the switch.
            List<string> wrongList = new List<string>();
            try
            {
                String uriString = textPattern;
                List<string> matchingSuggests = new List<string>();
                matchingSuggests.Clear();

                #region init
                switch (TabState)
                {
                    case 1:
                        // Tab 1 offers saved searches only while the thesaurus is off.
                        if (settings.autocomplete && !settings.bThesaurus)
                        {
                            for (int n = 0; n < settings.Search1Values.Count; n++)
                            {
                                // A null or empty pattern matches nothing, so no suggestions are
                                // added.
                                if (!string.IsNullOrEmpty(textPattern))
                                {
                                    String txt = settings.Search1Values[n].SearchTerms.ToLower();
                                    // Case-insensitive prefix test: the pattern "Ca" matches saved
                                    // "cats" and "CAR", which are added in their stored casing.
                                    if (txt.StartsWith(uriString.ToLower()))
                                    {
                                        matchingSuggests.Add(settings.Search1Values[n].SearchTerms.ToString());

                                    }
                                }


                            }

                        }
                        break;
                    case 2:
                        if (settings.autocomplete)
                        {
                            for (int n = 0; n < settings.Search2Values.Count; n++)
                            {
                                if (!string.IsNullOrEmpty(textPattern))
                                {
                                    String txt = settings.Search2Values[n].SearchTerms.ToLower();
                                    if (txt.StartsWith(uriString.ToLower()))
                                    {
                                        matchingSuggests.Add(settings.Search2Values[n].SearchTerms.ToString());

                                    }
                                }

                            }

                        }
                        break;
                    case 3:
                        if (settings.autocomplete)
                        {
                            for (int n = 0; n < settings.Search3Values.Count; n++)
                            {
                                if (!string.IsNullOrEmpty(textPattern))
                                {
                                    String txt = settings.Search3Values[n].SearchTerms.ToLower();
                                    if (txt.StartsWith(uriString.ToLower()))
                                    {
                                        matchingSuggests.Add(settings.Search3Values[n].SearchTerms.ToString());

                                    }
                                }

                            }

                        }
                        break;
                    case 4:
                        if (settings.autocomplete)
                        {
                            for (int n = 0; n < settings.Search4Values.Count; n++)
                            {
                                if (!string.IsNullOrEmpty(textPattern))
                                {
                                    String txt = settings.Search4Values[n].SearchTerms.ToLower();
                                    if (txt.StartsWith(uriString.ToLower()))
                                    {
                                        matchingSuggests.Add(settings.Search4Values[n].SearchTerms.ToString());

                                    }
                                }

                            }

                        }
                        break;
                    case 5:
                        if (settings.autocomplete)
                        {
                            // Tab 5 searches the same Search1Values as tab 1, but whether or not
                            // the thesaurus is on.
                            for (int n = 0; n < settings.Search1Values.Count; n++)
                            {
                                if (!string.IsNullOrEmpty(textPattern))
                                {
                                    String txt = settings.Search1Values[n].SearchTerms.ToLower();
                                    if (txt.StartsWith(uriString.ToLower()))
                                    {
                                        matchingSuggests.Add(settings.Search1Values[n].SearchTerms.ToString());

                                    }
                                }


                            }

                        }
                        if (settings.bThesaurus)
                        {
                            // With several words, each non-blank word is looked up with
                            // single=false, so its synonyms come back as a parenthesized group and
                            // the groups are joined in word order; a single word is looked up with
                            // single=true and gets no parentheses.
                            if (uriString.Trim().Contains(" "))
                            {
                                string[] words = uriString.Trim().Split(' ');
                                foreach (string word in words)
                                {

                                    if (word.Trim() != "")
                                    {
                                        List<string> list = GetTheSaurusList(word, false);
                                        if (list.Count > 0)
                                        {
                                            // A negated word's group is added only if its bare
                                            // form is not already in the list as "(word", "word)"
                                            // or "word"; otherwise the word counts as wrong.
                                            if (word[0] == '-')
                                            {
                                                if (!theSaurus.Contains("(" + word.Replace("-", "")) && !theSaurus.Contains(word.Replace("-", "") + ")") && !theSaurus.Contains(word.Replace("-", "")))
                                                {
                                                    theSaurus.AddRange(list);
                                                }
                                                else wrongList.Add(word);
                                            }
                                            else
                                            {
                                                theSaurus.AddRange(list);
                                            }

                                        }
                                        else if (list.Count == 0) wrongList.Add(word);

                                    }
                                }

                            }
                            else theSaurus = GetTheSaurusList(uriString.Trim(), true);

                        }
                        break;

                }
                #endregion

                // Takes each wrong word out of the groups and appends it, still with its '-', in
                // its own parentheses. Example: with group car, auto, vehicle, "car -auto" first
                // gives "(car", "auto", "vehicle)". "-auto" is wrong because "auto" is present, so
                // "auto" is removed and "(-auto)" appended, leaving "(car", "vehicle)", "(-auto)".
                if (theSaurus != null && theSaurus.Count > 0 && wrongList != null && wrongList.Count > 0)
                {
                    foreach (string wrongWord in wrongList)
                    {
                        if (theSaurus.Contains("(" + wrongWord.Replace("-", "")))
                        {
                            // Moves the opening parenthesis onto the next item so the group still
                            // opens after the entry is removed.
                            int found1 = theSaurus.IndexOf("(" + wrongWord.Replace("-", ""));
                            theSaurus[found1 + 1] = "(" + theSaurus[found1 + 1];
                            theSaurus.Remove("(" + wrongWord.Replace("-", ""));
                        }
                        if (theSaurus.Contains(wrongWord.Replace("-", "") + ")"))
                        {
                            // Moves the closing parenthesis onto the previous item so the group
                            // still closes after the entry is removed.
                            int found1 = theSaurus.IndexOf(wrongWord.Replace("-", "") + ")");
                            theSaurus[found1 - 1] = theSaurus[found1 - 1] + ")";
                            theSaurus.Remove(wrongWord.Replace("-", "") + ")");
                        }
                        if (theSaurus.Contains(wrongWord.Replace("-", "")))
                        {
                            theSaurus.Remove(wrongWord.Replace("-", ""));
                        }
                        theSaurus.Add("(" + wrongWord + ")");

                    }

                }
                // Only the saved-search matches are returned; thesaurus results travel in
                // theSaurus.
                return ((IEnumerable<string>)matchingSuggests);
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                // A thread abort returns null without showing anything.
                return null;
            }
            catch (Exception ex)
            {



                // Any other failure is shown in a message box and null is returned, so callers
                // must handle a null result.
                MessageBox.Show(ex.Message);


                return null;

            }
        }

        /// <summary>
        /// Returns every member of the first synonym group containing typedString, matched
        /// case-insensitively, from the built-in and then the user thesaurus. With single=false
        /// each group gets "(" on its first item and ")" on its last. A leading '-' is carried onto
        /// every item, so "-car" with group car, auto gives "(-car", "-auto)".
        /// </summary>
        public List<string> GetTheSaurusList(string typedString, bool single)
        {
            bool isNot = false;
            string first = "";
            string last = "";
            // Loads the user thesaurus here if initXMLDocument did not find it.
            if (xUserdoc == null)
            {
                mydoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                if (!mydoc.EndsWith("\\")) mydoc += "\\";
                mydoc += "ElveZo 3.x";
                if (!mydoc.EndsWith("\\")) mydoc += "\\";
                fileName = mydoc + "\\ThesaurusUser.xml";
                if (File.Exists(fileName))
                {
                    xUserdoc = XDocument.Load(fileName);
                }
            }
            if (typedString.Trim() != "")
            {
                // Only a '-' in the very first character counts as negation; it is stripped before
                // the lookup.
                if (typedString[0] == '-')
                {
                    isNot = true;
                    typedString = typedString.Substring(1, typedString.Length - 1);

                }
            }
            List<string> output = new List<string>();

            #region built-in
            // Reads the flag from WindowMain.settings, not from this instance's settings.
            if (!WindowMain.settings.isInternalDisabled)
            {

                // Ids of the groups whose "v" elements equal the word; only the first id is used
                // when the word is in several groups.
                var ParentList = (from seg in xdoc.Descendants("v")
                                  where seg.Value.ToString().ToUpper() == typedString.ToUpper()
                                  select seg.Parent.Attribute("id").Value.ToString()).ToList();


                // disabledIDs is treated as a comma-separated list in which each id must be
                // followed by a comma: with "3,7," the test string ",3,7," contains ",7,", so
                // group 7 is skipped.
                if (ParentList.Count() > 0 && !("," + settings.disabledIDs).Contains("," + ParentList[0].ToString() + ","))
                {
                    var Descendants = from p in xdoc.Descendants("WL")
                                      where p.Attribute("id").Value == ParentList[0].ToString()
                                      select p;

                    // Includes the typed word itself, since it is one of the group's values.
                    var Descendants1 = Descendants.Descendants("v");
                    int n = 0;
                    bool isLast = false;
                    foreach (var descendant in Descendants1)
                    {

                        if (!single)
                        {
                            if (n == 0) first = "(";
                            else first = "";
                            // Compares each element with the last element of the group to decide
                            // where the closing parenthesis goes.
                            if (descendant == Descendants1.Last())
                            {

                                last = ")";
                                isLast = true;

                            }
                            else last = "";

                        }
                        else
                        {
                            first = "";
                            last = "";
                        }
                        if (isNot) output.Add(first + "-" + descendant.Value + last);
                        else output.Add(first + descendant.Value + last);

                        n = n + 1;
                    }
                    // If no item was marked last, the closing parenthesis is appended to the final
                    // output item.
                    if (!isLast && !single && output.Count() > 0)
                    {
                        output[output.Count() - 1] = output[output.Count() - 1] + ")";

                    }


                }

            }
            #endregion

            #region user
            // Built the same way as the built-in section, and appended to the same output after
            // the built-in group.
            if (xUserdoc != null)
            {
                var ParentList1 = (from seg in xUserdoc.Descendants("v")
                                   where seg.Value.ToString().ToUpper() == typedString.ToUpper()
                                   select seg.Parent.Attribute("id").Value.ToString()).ToList();


                // Disabled user groups are tested with disabledUserIDs.Contains on the id, not
                // with the comma-delimited test.
                if (ParentList1.Count() > 0 && !settings.disabledUserIDs.Contains(ParentList1[0].ToString()))
                {
                    var Descendants = from p in xUserdoc.Descendants("WL")
                                      where p.Attribute("id").Value == ParentList1[0].ToString()
                                      select p;

                    var Descendants1 = Descendants.Descendants("v");
                    int n = 0;
                    bool isLast = false;
                    foreach (var descendant in Descendants1)
                    {

                        if (!single)
                        {
                            if (n == 0) first = "(";
                            else first = "";
                            if (descendant == Descendants1.Last())
                            {

                                last = ")";
                                isLast = true;

                            }
                            else last = "";

                        }
                        else
                        {
                            first = "";
                            last = "";
                        }
                        if (isNot) output.Add(first + "-" + descendant.Value + last);
                        else output.Add(first + descendant.Value + last);

                        n = n + 1;

                    }
                    if (!isLast && !single && output.Count() > 0)
                    {
                        output[output.Count() - 1] = output[output.Count() - 1] + ")";

                    }


                }

            }
            #endregion
            // Empty when the word is blank or found in no enabled group.
            return output;
        }
    }
}
