/*
 * A single list of HeaderOption entries, starting empty.
 */
using System.Collections.Generic;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class ResultsListSnapshot0Option
    {
        public List<HeaderOption> HeaderOptions = new List<HeaderOption>();
    }
}
