/*
 * Defines two plain data holders. The first has two nullable string properties. The second
 * describes one purchase: SKU, download count and path, purchase date, price text, order id, file
 * total and quantity.
 */
using System;

namespace elvezo.Model
{
    public class MailjetModel
    {
        public string? u { get; set; }
        public string? p { get; set; }
    }

    //====================================
    //  購入済みＣｌｏｕｄＰａｃｋ情報
    //====================================
    public class PurchasedCPModel
    {
        public string? SKU { get; set; }
        public int dl_count { get; set; }
        /// <summary>
        /// This stays DateTime.MinValue unless a value is assigned.
        /// </summary>
        public DateTime date_purchased { get; set; }
        /// <summary>
        /// The price is kept as text, not as a number.
        /// </summary>
        public string? price { get; set; }
        public string? oder_id { get; set; }
        public string? dl_path { get; set; }
        public int total_files { get; set; }
        public int quantity { get; set; }
        public PurchasedCPModel()
        {

        }

    }
}
