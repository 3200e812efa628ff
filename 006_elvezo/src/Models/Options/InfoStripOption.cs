/*
 * Both paths start from Utils.GetTransferPathFolder(), which is called once per field on each
 * construction.
 */
using elvezo.Helper;

namespace elvezo.Models.Options
{
    public class InfoStripOption
    {
        public string TransferPath = Utils.GetTransferPathFolder();
        public string PrevTransferPath = Utils.GetTransferPathFolder();
    }
}
