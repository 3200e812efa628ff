/*
 * A single list of ReMappingItem entries, starting empty.
 */
using System.Collections.Generic;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class ReMappingOption
    {
        public List<ReMappingItem> ReMappingItems = new List<ReMappingItem>();
    }
}
