/*
 * Changes the transfer list limit when this radio item is checked. If the new number is below the
 * stored value, the node tree's transfer list is trimmed first; then the item's text is saved.
 */
using System;
using Avalonia.Controls;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Menus;

public class MaxShownXfersMenuItem : BHRadioMenuItem
{
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int currentCount = Int32.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers);
                int newCount = Int32.Parse(this.Text);
                // Growing the limit only stores it; a parse failure skips the trim but still saves
                // the text.
                if (currentCount>newCount)
                {
                    await NodeTreeViewModel.Instance.Xfers?.ResetMaxShownItems(newCount);
                }
                
            }
            catch (Exception e)
            {
            }
            elvezoOptions.Instance.NodeTreeOption.MaxShownXfers=Text;
        }
    }
}
