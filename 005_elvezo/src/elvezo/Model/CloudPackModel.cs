/*
 * Holds one pack record in public fields with no validation. Most values, including price, sale,
 * sound_count and date_added, are kept as strings, while the sale start and end dates are DateTime
 * values. Packs nest through the children list.
 */
using System;
using System.Collections.Generic;

namespace elvezo.Model
{
    public class CloudPackModel
    {
        public int Id;
        public string SKU;
        public string company;
        public string library_name;
        public string short_description;
        public string library_title;
        public string price;
        public string sale;
        public string promo_text;
        public string sound_count;
        public string format;
        public string sample_rate;
        public string date_added;
        public string has_extras;
        public string has_alt_version;
        public string category;
        public string keywords;
        public string details_short;
        public string details_long;
        public string path;
        public string emails;
        public string splits;
        public bool add2newdb;
        public string downloadpath;
        public string image_uri;
        public int total_file_count;
        public int download_count;
        public string stripeID;
        /// <summary>
        /// A separate boolean from the string field sale; nothing here keeps the two in step.
        /// </summary>
        public bool isSale;
        public DateTime sale_start_date;
        public DateTime sale_end_date;

        /// <summary>
        /// Starts as an empty list, so items can be added to a new instance without a null check.
        /// </summary>
        public List<CloudPackModel> children = new List<CloudPackModel>();
    }
}
