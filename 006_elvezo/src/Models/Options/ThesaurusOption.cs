/*
 * User thesaurus settings: a list of word pairs, a flag and a list for disabling internal entries.
 * Load copies those three values from the ThesaurusOption of the current elvezoOptions instance
 * and logs it. Save writes only the user list to an XML file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using elvezo.Helper;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class ThesaurusOption
    {
        public List<Thesaurus> UserList             = new List<Thesaurus>();
        public bool            IsInternalDisable    = false;
        public List<string>    InternalDisableList  = new List<string>();

        public void Load()
        {
            // Returns with nothing changed when no options instance exists. The lists are assigned
            // by reference, not copied, so later edits through this object also change the shared
            // settings.
            var settings = elvezoOptions.Instance;
            if (settings == null) return;
            UserList           = settings.ThesaurusOption.UserList;
            IsInternalDisable  = settings.ThesaurusOption.IsInternalDisable;
            InternalDisableList = settings.ThesaurusOption.InternalDisableList;
            Utils.DeepLogWrite("ThesaurusOption: Settings reloaded");
        }

        public void Save(string path)
        {
            // Builds ThesaurusOption, then UserList, then one WordPair per entry holding Root and
            // syn1 to syn8; the two disable settings are not written, and a null UserList throws.
            var xDoc = new XDocument(new XElement("ThesaurusOption",
                new XElement("UserList", UserList.Select(item =>
                    new XElement("WordPair",
                        new XElement("Root",  item.Root),
                        new XElement("syn1",  item.syn1),
                        new XElement("syn2",  item.syn2),
                        new XElement("syn3",  item.syn3),
                        new XElement("syn4",  item.syn4),
                        new XElement("syn5",  item.syn5),
                        new XElement("syn6",  item.syn6),
                        new XElement("syn7",  item.syn7),
                        new XElement("syn8",  item.syn8)
                    )))));
            // XDocument.Save overwrites any existing file at path.
            xDoc.Save(path);
        }
    }
}
