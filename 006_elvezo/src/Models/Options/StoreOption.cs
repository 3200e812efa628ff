/*
 * Two user API strings, both empty by default.
 */
namespace elvezo.Models.Options
{
    public class StoreOption
    {
        public string PSE_USER_API = "";
        public string SES_USER_API = "";
    }
}
