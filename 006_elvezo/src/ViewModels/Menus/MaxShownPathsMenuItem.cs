/*
 * Changes the node tree's "max shown paths" limit when this radio item is checked. If the new
 * number is smaller than the stored one, the path list is trimmed first; then the option is saved.
 * Unless IsSkip is set, the choice is copied to the matching item in the other menu.
 */
using System;
using Avalonia.Controls;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Menus;

public class MaxShownPathsMenuItem : BHRadioMenuItem
{
    /// <summary>
    /// When true, the option is saved but the choice is not copied to the other menu.
    /// </summary>
    public bool IsSkip=false;
    public string From = "";
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int currentCount = Int32.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownPaths);
                int newCount = Int32.Parse(this.Text);
                // Trimming runs only when the limit shrinks; if either value fails to parse,
                // trimming is skipped but the text is still stored.
                if (currentCount>newCount)
                {
                    if(NodeTreeViewModel.Instance!=null)
                        await NodeTreeViewModel.Instance.Paths.ResetMaxShownItems(newCount);
                }
            }
            catch (Exception e)
            {
            }

            elvezoOptions.Instance.NodeTreeOption.MaxShownPaths=Text;
            if(IsSkip) 
                return;
            // Copies the choice to the menu it did not come from, so the node tree and info strip
            // menus stay in step.
            if (From == "InfoStrip")
            {
                if(NodeTreeViewModel.Instance!=null)
                    NodeTreeViewModel.Instance.Paths.CheckMaxShownItem(Text);
            }
            else if(From=="NodeTree")
            {
                if(InfoStripViewModel.Instance!=null)
                    InfoStripViewModel.Instance.CheckMaxShownItem(Text);
            }
        }
    }
}
