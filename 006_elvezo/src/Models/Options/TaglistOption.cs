/*
 * Taglist settings: whether the default list is retained and the text of the last selected tag
 * item.
 */
namespace elvezo.Models.Options
{
    public class TaglistOption
    {
        public bool   IsRetainDefaultList = false;
        public string LastSelectedTagItem = "";
    }
}
