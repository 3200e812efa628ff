/*
 * Holds the tags of one file in a public list that starts empty.
 */
using elvezo.Model;
using System.Collections.Generic;

namespace elvezo.Models.Tools
{
    public class TaggedFileModel
    {
        public List<TagModel> TagList = new List<TagModel>();
    }
}
