/*
 * Loads a tab-separated category table into one shared static dictionary keyed by category id.
 * Callers can then look up, add, remove and replace entries. LoadUCSFile clears the dictionary
 * first. It reads the first line that has at least four tab fields as a header, to find the column
 * positions. Each later line of that kind becomes a UCSStruct. Every method works on the same
 * dictionary, so a reload throws away any entries added or changed since the last load.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace elvezo.Model.UCS
{
    public static class UCSManager
    {
        /// <summary>
        /// Keys are the catid text from the file, compared case-sensitively by the default
        /// comparer.
        /// </summary>
        public static Dictionary<string, UCSStruct> UcsDictionay = new Dictionary<string, UCSStruct>();
        /// <summary>
        /// The identifier picks the header names to look for. For example, "en" makes the loader
        /// look for "category_en" and "subcategory_en"; "catshort" and "catid" are fixed names.
        /// </summary>
        public static void LoadUCSFile(string fileName, string identifier)
        {
            int count = 0;
            // These positions are used when the header lacks a column name: category 0,
            // subcategory 1, catid 2, catshort 3.
            int nCatIDCol = 2;
            int nCategoryCol = 0;
            int nSubCategroryCol = 1;
            int nCatShortCol = 3;

            string strCategory = "category_" + identifier;
            string strSubCategory = "subcategory_" + identifier;

            // The clear runs before the file is read. If the read throws, the dictionary stays
            // empty and the exception reaches the caller.
            UcsDictionay.Clear();
            foreach (var line in System.IO.File.ReadLines(fileName, System.Text.Encoding.UTF8))
            {
                string[] token = line.Split('\t');
                // Lines with fewer than four fields are skipped and do not advance count, so short
                // lines before the header cannot become the header.
                if (token.Length >= 4)
                {
                    // The first accepted line is read as the header and is not stored as an entry.
                    if (count == 0)
                    {
                        // If a header name appears twice, the later column wins, because each
                        // match overwrites the stored position.
                        for (int i = 0; i < token.Length; i++)
                        {
                            //大文字、小文字区別なく同じに変換
                            if (token[i].ToLower().Equals(strCategory))
                            {
                                nCategoryCol = i;
                            }
                            else if (token[i].ToLower().Equals(strSubCategory))
                            {
                                nSubCategroryCol = i;
                            }
                            else if (token[i].ToLower().Equals("catshort"))
                            {
                                nCatShortCol = i;
                            }
                            else if (token[i].ToLower().Equals("catid"))
                            {
                                nCatIDCol = i;
                            }
                        }
                        count++;
                        continue;
                    }

                    // A data line must reach every located column. If the header puts catid at
                    // column 5 and a line has only 4 fields, indexing throws.
                    UCSStruct pstUCS = new UCSStruct(token[nCategoryCol], token[nSubCategroryCol], token[nCatShortCol]);
                    // The indexer overwrites, so when a catid repeats, the later line replaces the
                    // earlier entry.
                    UcsDictionay[token[nCatIDCol]] = pstUCS;
                    count++;
                }
            }

        }

        /// <summary>
        /// Returns null when the id is not loaded.
        /// </summary>
        public static UCSStruct? GetUcsInfo(string p_strCatID)
        {
            UCSStruct? pstUCS = null;
            if (UcsDictionay.ContainsKey(p_strCatID))
            {

                pstUCS = UcsDictionay[p_strCatID];
            }
            return pstUCS;
        }

        /********************
        *
        * カテゴリ追加
        *
        ********************/
        public static bool AddUcsInfo(string p_strCatID, string p_strCategory, string p_strSubCategory, string p_strCatShort)
        {
            bool bRet = true;

            // A duplicate id returns false and leaves the existing entry unchanged.
            if (UcsDictionay.ContainsKey(p_strCatID))
            {
                bRet = false;
            }
            else
            {
                UCSStruct pstUCS = new UCSStruct(p_strCategory, p_strSubCategory, p_strCatShort);
                UcsDictionay.Add(p_strCatID, pstUCS);
            }

            return bRet;
        }

        /********************
        *
        * カテゴリ削除
        *
        ********************/
        public static void RemoveUcsInfo(string p_strCatID)
        {

            // Removing an id that is not present does nothing.
            if (UcsDictionay.ContainsKey(p_strCatID))
            {
                UcsDictionay.Remove(p_strCatID);
            }
        }

        /********************
        *
        * カテゴリ変更
        *
        ********************/
        public static bool UpdateUcsInfo(string p_strCatID, string p_strCategory, string p_strSubCategory, string p_strCatShort)
        {
            bool bRet = true;

            // A new UCSStruct replaces the old one, so objects already returned by GetUcsInfo keep
            // their old values. An unknown id returns false and adds nothing.
            if (UcsDictionay.ContainsKey(p_strCatID))
            {
                UcsDictionay.Remove(p_strCatID);
                UCSStruct pstUCS = new UCSStruct(p_strCategory, p_strSubCategory, p_strCatShort);
                UcsDictionay.Add(p_strCatID, pstUCS);
            }
            else
            {
                bRet = false;
            }



            return bRet;
        }

        public static void WriteUCSInfo()
        {
        }

    }

    /// <summary>
    /// Holds the category, subcategory and short name for one category id.
    /// </summary>
    public class UCSStruct
    {
        public string Category;
        public string SubCategory;
        public string CatShort;

        /// <summary>
        /// This constructor sets all three fields to empty strings, so none of them starts null.
        /// </summary>
        public UCSStruct()
        {
            Category = "";
            SubCategory = "";
            CatShort = "";
        }
        public UCSStruct(string category, string subcategory, string catShort)
        {
            this.Category = category;
            this.SubCategory = subcategory;
            this.CatShort = catShort;
        }

    }

}
