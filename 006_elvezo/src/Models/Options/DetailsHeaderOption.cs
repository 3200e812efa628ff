/*
 * Keeps an ordered list of named fields, each with its own visibility flag.
 */
using System.Collections.Generic;

namespace elvezo.Models.Options
{
    public class DetailsHeaderOption
    {
        public List<FieldItem> FieldItems { get; set; } = new List<FieldItem>();
    }

    public class FieldItem
    {
        public string Name { get; set; }

        public bool IsVisible { get; set; }
    }
}
