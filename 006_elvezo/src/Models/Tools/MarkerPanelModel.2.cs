/*
 * Plain marker row with an integer identifier and text fields; position and duration are held as
 * strings.
 */
using ReactiveUI;

namespace elvezo.Models.Tools
{
    public class MarkerPanelModel
    {
        public int identifier { get; set; }
        public string imageIdx { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string position { get; set; }
        public string duration { get; set; }
    }
}
