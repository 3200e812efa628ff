/*
 * Holds a list of purchases for one account: a count, the account's id, email and username, a
 * status string and the purchased pack entries.
 */
using System.Collections.Generic;


namespace elvezo.Model
{
    //=====================================
    //  購入済みＣＰ情報取得（全件）
    //  　users/me/cloudpacks
    //=====================================
    public class PurchasedCPList
    {
        public int count { get; set; }
        public int id { get; set; }
        public string? email { get; set; }
        public string? username { get; set; }

        /// <summary>
        /// The constructor does not set this list, so it stays null until it is assigned.
        /// </summary>
        public List<PurchasedCPModel> cloudpacks { get; set; }
        public string? status { get; set; }

        public PurchasedCPList()
        {
        }
    }
}
