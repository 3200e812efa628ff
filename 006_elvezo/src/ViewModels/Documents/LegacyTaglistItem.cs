/*
 * Plain data holder that pairs a path and a name with a checked flag; it has no behaviour of its
 * own.
 */
namespace elvezo.ViewModels.Documents
{
    public class LegacyTaglistItem
    {
        public string Path
        {
            get;
            set;
        }
        public bool IsChecked
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
    }
}
