/*
 * Holds one free pack record in public fields. Every value except id is a string, including the
 * flags and the promotion dates.
 */
namespace elvezo.Model
{
    public class FreeCloudPackModel
    {
        public int id;
        public string sku;
        public string vendor;
        public string description;
        public string is_visible;
        public string date_added;
        public string promo_start_date;
        public string promo_end_date;
        public string promo_text;
        public string is_affilate;
        public string website_link;
        public string email;
    }
}
