/*
 * Changes the recent search limit when this radio item is checked. If the new number is below the
 * stored option, the node tree's recent searches are trimmed first; then the text is saved as the
 * option.
 */
using System;
using Avalonia.Controls;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Menus;

public class MaxShownRecentSearchMenuItem : BHRadioMenuItem
{
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int currentCount = Int32.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches);
                int newCount = Int32.Parse(this.Text);
                // Example: stored "20" and chosen "10" trims to 10 items; "10" to "20" only saves
                // the option.
                if (currentCount>newCount)
                {
                    await NodeTreeViewModel.Instance.RecentSearches.ResetMaxShownItems(newCount);
                }
                
            }
            catch (Exception e)
            {
            }
            elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches=Text;
        }
    }
}
