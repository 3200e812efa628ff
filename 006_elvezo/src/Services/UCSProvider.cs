/*
 * Reads delimited category tables from text files and groups their rows by category in the shared
 * static Categories dictionary. ConvertFiletoDataTable picks a text encoding from the file's first
 * bytes and loads the lines into a DataTable, which Analyzer then turns into UCSDataModel lists
 * keyed by category. CreateData instead streams the file line by line, maps columns from the
 * header row, attaches per-language names to each row and pushes each model to its subscriber.
 * Analyzer and CreateData both replace Categories on every call, so the dictionary holds only the
 * most recent load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace elvezo.Services
{
    /// <summary>
    /// One language's category, subcategory and synonyms for a row; CreateData sets Lang to the
    /// primary code or to a code collected from the header.
    /// </summary>
    public class UCSLangModel
    {
        public string Lang;
        public string Category;
        public string SubCategory;
        public string Synonyms;
    }

    /// <summary>
    /// One row of the table; Analyzer leaves Synonyms and LangData null, while CreateData fills
    /// every field and puts the primary language first in LangData.
    /// </summary>
    public class UCSDataModel
    {
        public string Category;
        public string SubCategory;
        public string CatID;
        public string CatShort;
        public string Explanations;
        public string Synonyms;
        public List<UCSLangModel> LangData;
    }

    public class UCSProvider
    {
        /// <summary>
        /// Each call to Analyzer or CreateData assigns a new dictionary, so code still holding the
        /// old reference keeps the old data; keys are category names and values are the rows in
        /// file order.
        /// </summary>
        public static Dictionary<string, List<UCSDataModel>> Categories;

        /// <summary>
        /// Reads at most 40 bytes and chooses the encoding from a byte-order mark, falling back to
        /// UTF-8 when none matches; a file shorter than four bytes keeps Encoding.Default even if
        /// it starts with a two- or three-byte mark. A missing file throws here, and
        /// ConvertFiletoDataTable catches it.
        /// </summary>
        private static Encoding detectTextEncoding(string filename)
        {
            Encoding localEncoding = Encoding.Default;

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fs, new ASCIIEncoding()))
                {
                    byte[] identificationSample = reader.ReadBytes(40);

                    if (identificationSample.Length >= 4)
                    {
                        if (identificationSample.Length >= 4 && identificationSample[0] == 0x00 && identificationSample[1] == 0x00 && identificationSample[2] == 0xFE && identificationSample[3] == 0xFF)
                        {
                            // UTF-32 Big Endian BOM 
                            localEncoding = Encoding.GetEncoding("utf-32BE");
                        }
                        else if (identificationSample.Length >= 4 && identificationSample[0] == 0xFF && identificationSample[1] == 0xFE && identificationSample[2] == 0x00 && identificationSample[3] == 0x00)
                        {
                            // UTF-32 Little Endian BOM
                            localEncoding = Encoding.UTF32;
                        }
                        else if (identificationSample.Length >= 2 && identificationSample[0] == 0xFE && identificationSample[1] == 0xFF)
                        {
                            // UTF-16 Big Endian BOM
                            localEncoding = Encoding.BigEndianUnicode;
                        }
                        else if (identificationSample.Length >= 2 && identificationSample[0] == 0xFF && identificationSample[1] == 0xFE)
                        {
                            // UTF-16 Little Endian BOM
                            localEncoding = Encoding.Unicode;
                        }
                        else if (identificationSample.Length >= 3 && identificationSample[0] == 0xEF && identificationSample[1] == 0xBB && identificationSample[2] == 0xBF)
                        {
                            // UTF-8 BOM
                            localEncoding = Encoding.UTF8;
                        }
                        else if (identificationSample.Length >= 3 && identificationSample[0] == 0x2b && identificationSample[1] == 0x2f && identificationSample[2] == 0x76)
                        {
                            // UTF-7 BOM
                            localEncoding = Encoding.UTF7;
                        }
                        else
                        {
                            localEncoding = Encoding.UTF8;
                        }
                    }
                    return localEncoding;
                }
            }
        }

        /// <summary>
        /// The separator string is split into characters and each one ends a field, so "\t," splits
        /// on both tab and comma. The first line supplies column names; each later line becomes a
        /// row only when its field count equals the header's and is skipped silently otherwise. Any
        /// failure, such as a missing file or a repeated header name that DataTable rejects, is
        /// logged and the table built so far is returned.
        /// </summary>
        public static DataTable ConvertFiletoDataTable(string strFilePath, string seperator)
        {
            DataTable tbl = new DataTable();
            try
            {
                Encoding queryEncoding = detectTextEncoding(strFilePath);
                string[] lines = File.ReadAllLines(strFilePath, queryEncoding);

                int rowIndex = 0;
                string[] headers = null;
                string[] arrLinedata = null;

                foreach (string line in lines)
                {
                    if (rowIndex == 0)
                    {
                        headers = line.Split(seperator.ToArray());
                        foreach (string header in headers)
                        {
                            tbl.Columns.Add(header);
                        }
                    }
                    else
                    {
                        try
                        {
                            arrLinedata = line.Split(seperator.ToArray());
                            if (headers.Length == arrLinedata.Length)
                            {
                                tbl.Rows.Add(arrLinedata);
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Utils.LogWrite(Helper.LogEventType.Error, ex.Message);
                            // Skipping rowIndex++ here does no harm, because rowIndex is already
                            // past zero and is only compared with zero.
                            continue;
                        }
                    }
                    rowIndex++;
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, ex.Message);
            }
            return tbl;
        }

        /// <summary>
        /// Each row must have Category, SubCategory, CatID, CatShort and Explanations columns, and
        /// a missing one makes the DataRow indexer throw, uncaught here. Rows are grouped in table
        /// order, so rows (Animals, Birds) and (Animals, Dogs) give one key Animals with two
        /// models.
        /// </summary>
        public static Dictionary<string, List<UCSDataModel>> Analyzer(DataTable dt)
        {
            Categories = new Dictionary<string, List<UCSDataModel>>();

            foreach (DataRow row in dt.Rows)
            {
                UCSDataModel model = new UCSDataModel()
                {
                    Category = Convert.ToString(row["Category"]),
                    SubCategory = Convert.ToString(row["SubCategory"]),
                    CatID = Convert.ToString(row["CatID"]),
                    CatShort = Convert.ToString(row["CatShort"]),
                    Explanations = Convert.ToString(row["Explanations"])
                };

                List<UCSDataModel> subCategories = null;

                if (!Categories.TryGetValue(model.Category, out subCategories))
                {
                    subCategories = new List<UCSDataModel>();
                    Categories.Add(model.Category, subCategories);
                }

                subCategories.Add(model);
            }
            return Categories;
        }

        /// <summary>
        /// Create data using ReactiveX
        /// </summary>
        /// <param name="path">file path</param>
        /// <param name="identifier">lang identifier</param>
        /// <param name="seperator">"," "\t"</param>
        public static IObservable<UCSDataModel> CreateData(string path, string identifier, string seperator = "\t")
        {
            // The subscribe function runs synchronously for each subscriber, so every subscription
            // rereads the file, resets Categories and emits all rows before Subscribe returns.
            // Because it returns Disposable.Empty, disposing the subscription does not stop the
            // read.
            return Observable.Create<UCSDataModel>(obs =>
            {
                Categories = new Dictionary<string, List<UCSDataModel>>();

                try
                {
                    // The reader starts from UTF-8 but switches to another encoding when the file
                    // begins with a byte-order mark.
                    using (var reader = new StreamReader(path, Encoding.UTF8, true, 65536))
                    {
                        int rowIndex = 0;
                        // These positions apply when the header names no matching column; each
                        // header match overrides its default.
                        int catIDIndex = 2;
                        int catIndex = 0;
                        int subIndex = 1;
                        int catShortIndex = 3;
                        int explanationIndex = 4;
                        int synonymIndex = 5;
                        // Header cells are lowercased before they are compared with these names,
                        // while identifier is used as given, so only a lowercase identifier can
                        // match.
                        string catID = "category_" + identifier;
                        string subStr = "subcategory_" + identifier;
                        string synonymsName = "synonyms_" + identifier;
                        // The primary columns are labelled with identifier, or "en" when none is given.
                        string primaryLang = string.IsNullOrEmpty(identifier) ? "en" : identifier;

                        List<string> langItems = new List<string>();

                        while (!reader.EndOfStream)
                        {
                            var line = reader.ReadLine();

                            if (rowIndex > 0)
                            {
                                try
                                {
                                    string[] values = line.Split(seperator.ToArray());
                                    // A row passes this check with four fields, but every column
                                    // position up to the largest is read, so a shorter row throws
                                    // and the catch below logs it and skips it.
                                    if (values.Length >= 4)
                                    {
                                        UCSDataModel model = new UCSDataModel();
                                        model.Category = values[catIndex];
                                        model.SubCategory = values[subIndex];
                                        model.CatID = values[catIDIndex];
                                        model.CatShort = values[catShortIndex];
                                        model.Explanations = values[explanationIndex];
                                        model.Synonyms = values[synonymIndex];
                                        model.LangData = new List<UCSLangModel>();

                                        List<UCSDataModel> subCategories = null;

                                        // The model joins Categories before its language triples
                                        // are read, so a row whose triples throw stays in
                                        // Categories even though OnNext never receives it.
                                        if (!Categories.TryGetValue(model.Category, out subCategories))
                                        {
                                            subCategories = new List<UCSDataModel>();
                                            Categories.Add(model.Category, subCategories);
                                        }

                                        subCategories.Add(model);

                                        int langIndex = 0;

                                        model.LangData.Add(new UCSLangModel() //primary lang
                                        {
                                            Lang = primaryLang,
                                            Category = model.Category,
                                            SubCategory = model.SubCategory,
                                            Synonyms = model.Synonyms,
                                        });

                                        // value index 6 has lang category, 7 subCategory, 8 synonyms
                                        for (int langStart = 6; langStart < values.Length; langStart += 3) //for other lang
                                        {
                                            // Lang is taken by position from langItems. The first
                                            // triple (6, 7, 8) gets the first underscore-header
                                            // code other than the primary one, the second triple
                                            // (9, 10, 11) the second, and
                                            // so on. An incomplete trailing triple throws and
                                            // drops the row.
                                            model.LangData.Add(new UCSLangModel()
                                            {
                                                Lang = langItems[langIndex],
                                                Category = values[langStart],
                                                SubCategory = values[langStart + 1],
                                                Synonyms = values[langStart + 2]
                                            });

                                            langIndex++;
                                        }

                                        obs.OnNext(model);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Helper.Utils.LogWrite(Helper.LogEventType.Error, ex.Message);
                                    continue;
                                }
                            }
                            else
                            {
                                // Only the first line is the header. With identifier "en" and
                                // headers Category_en, SubCategory_en, CatID, CatShort,
                                // Explanations, Synonyms_en, Category_fr, SubCategory_fr,
                                // Synonyms_fr, the positions are 0 to 5 and langItems becomes
                                // [fr].
                                string[] headers = line.Split(seperator.ToArray());

                                for (int i = 0; i < headers.Length; i++)
                                {
                                    string header = headers[i].ToLower();

                                    if (header.Equals(catID))
                                    {
                                        catIndex = i;
                                    }
                                    else if (header.Equals(subStr))
                                    {
                                        subIndex = i;
                                    }
                                    else if (header.Equals("catshort"))
                                    {
                                        catShortIndex = i;
                                    }
                                    else if (header.Equals("catid"))
                                    {
                                        catIDIndex = i;
                                    }
                                    else if (header.Equals("explanations"))
                                    {
                                        explanationIndex = i;
                                    }
                                    else if (header.Equals(synonymsName))
                                    {
                                        synonymIndex = i;
                                    }

                                    if (header.Contains("_"))
                                    {
                                        // The code is the second non-empty piece, so "category_fr"
                                        // gives "fr". A header like "note_" has only one piece,
                                        // throws outside the row catch and ends the sequence
                                        // through OnError.
                                        string langCode = header.Split("_", StringSplitOptions.RemoveEmptyEntries)[1];

                                        // Each code other than the primary one is kept once, in
                                        // the order it first appears in the header.
                                        if (!langItems.Contains(langCode) && langCode != primaryLang)
                                        {
                                            langItems.Add(langCode);
                                        }
                                    }
                                }
                            }
                            rowIndex++;
                        }
                    }
                    // Completion is signalled only after the whole file is read; a failure opening
                    // the file or parsing the header goes to OnError instead.
                    obs.OnCompleted();
                }
                catch (Exception ex)
                {
                    obs.OnError(ex);
                }

                return Disposable.Empty;
            });
        }
    }
}
