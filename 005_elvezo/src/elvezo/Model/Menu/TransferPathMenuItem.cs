/*
 * Empty subclass of BHMenuItem; it differs only by type and keeps the same command, icon and
 * gesture members.
 */
namespace elvezo.Model.Menu;

public class TransferPathMenuItem : BHMenuItem
{
}
